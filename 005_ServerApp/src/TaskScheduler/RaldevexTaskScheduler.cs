/*
 * Declares the part of the Windows Task Scheduler 2.0 COM API that SettingsForm uses to read,
 * create and delete its autostart task. The types are embedded interop definitions marked
 * TypeIdentifier. Each interface carries its COM interface id and is dispatch-based, so every call
 * goes through IDispatch by DispId, and the enums carry the API's numeric constants. Lookup,
 * registration and deletion go through ITaskService and ITaskFolder; ITaskService.NewTask yields
 * an ITaskDefinition whose sub-objects build the principal, logon trigger, settings and exec
 * action. Each declared member is one that SettingsForm calls.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    /// <summary>
    /// Only Create is declared; DefaultMember names the collection's default Item accessor for the
    /// COM object.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B")]
    public interface IActionCollection : System.Collections.IEnumerable
    {
        /// <summary>
        /// Returns the base IAction; for an exec action the caller casts the result to IExecAction,
        /// which queries the COM object for that interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3)]
        IAction Create([In] _TASK_ACTION_TYPE Type);
    }

    /// <summary>
    /// Path and WorkingDirectory are marshalled as BSTR. DispIds 10 and 12 must match the type
    /// library, or the dispatch call would reach a different member.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047")]
    public interface IExecAction : IAction
    {
        [DispId(10)]
        string Path
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(10)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(10)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(12)]
        string WorkingDirectory
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(12)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(12)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Shares ITaskService's interface id and adds no members, so casting the object created from
    /// the scheduler's class id to it succeeds and exposes the service methods.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85")]
    public interface TaskScheduler : ITaskService
    {
    }

    /// <summary>
    /// DispIds 1, 3 and 4 select GetFolder, NewTask and Connect; the service's other members are
    /// not declared.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85")]
    public interface ITaskService
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1)]
        ITaskFolder GetFolder([In][MarshalAs(UnmanagedType.BStr)] string Path);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3)]
        ITaskDefinition NewTask([In] uint flags);

        /// <summary>
        /// Each argument is marshalled as a VARIANT, so null is sent as an empty VARIANT, which
        /// selects the local machine and the current credentials.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        void Connect([Optional][In][MarshalAs(UnmanagedType.Struct)] object serverName, [Optional][In][MarshalAs(UnmanagedType.Struct)] object user, [Optional][In][MarshalAs(UnmanagedType.Struct)] object domain, [Optional][In][MarshalAs(UnmanagedType.Struct)] object password);
    }

    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC")]
    public interface ITaskFolder
    {
        /// <summary>
        /// Path is relative to this folder; SettingsForm passes just the task name on the root
        /// folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(7)]
        IRegisteredTask GetTask([In][MarshalAs(UnmanagedType.BStr)] string Path);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(9)]
        void DeleteTask([In][MarshalAs(UnmanagedType.BStr)] string Name, [In] int flags);

        /// <summary>
        /// flags takes TASK_CREATION values. UserId and password are VARIANTs, so a null password
        /// is sent as empty. The returned registered task is not used by SettingsForm.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(11)]
        IRegisteredTask RegisterTaskDefinition([In][MarshalAs(UnmanagedType.BStr)] string Path, [In][MarshalAs(UnmanagedType.Interface)] ITaskDefinition pDefinition, [In] int flags, [In][MarshalAs(UnmanagedType.Struct)] object UserId, [In][MarshalAs(UnmanagedType.Struct)] object password, [In] _TASK_LOGON_TYPE LogonType, [Optional][In][MarshalAs(UnmanagedType.Struct)] object sddl);
    }

    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E")]
    public interface IRegisteredTask
    {
        /// <summary>
        /// Only the getter is declared, so the state can be read but not changed through this
        /// interface.
        /// </summary>
        [DispId(3)]
        bool Enabled
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            get;
        }
    }

    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6")]
    public interface ITaskDefinition
    {
        /// <summary>
        /// Each property returns a live sub-object, so members set on it change the definition that
        /// is later passed to RegisterTaskDefinition.
        /// </summary>
        [DispId(1)]
        IRegistrationInfo RegistrationInfo
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(1)]
            get;
        }

        [DispId(2)]
        ITriggerCollection Triggers
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(2)]
            get;
        }

        [DispId(7)]
        ITaskSettings Settings
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(7)]
            get;
        }

        [DispId(12)]
        IPrincipal Principal
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(12)]
            get;
        }

        [DispId(13)]
        IActionCollection Actions
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(13)]
            get;
        }
    }

    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("416D8B73-CB41-4EA1-805C-9BE9A5AC4A74")]
    public interface IRegistrationInfo
    {
        /// <summary>
        /// Only setters are declared, so these values can be written but not read back through this
        /// interface.
        /// </summary>
        [DispId(1)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(2)]
        string Author
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("D98D51E5-C9B4-496A-A9C1-18980261CF0F")]
    public interface IPrincipal
    {
        /// <summary>
        /// Setter-only as well; LogonType and RunLevel take the enum constants declared below.
        /// </summary>
        [DispId(3)]
        string UserId
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(4)]
        _TASK_LOGON_TYPE LogonType
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(4)]
            [param: In]
            set;
        }

        [DispId(6)]
        _TASK_RUNLEVEL RunLevel
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(6)]
            [param: In]
            set;
        }
    }

    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("85DF5081-1B24-4F32-878A-D9D14DF4CB77")]
    public interface ITriggerCollection
    {
        /// <summary>
        /// Adds a trigger of the given type to the definition and returns it; SettingsForm keeps
        /// the result without further setup.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(2)]
        ITrigger Create([In] _TASK_TRIGGER_TYPE2 Type);
    }

    /// <summary>
    /// Declared without members so that Create has a COM interface type to return.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("09941815-EA89-4B5B-89E0-2A773801FAC3")]
    public interface ITrigger
    {
    }

    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("8FD4711D-2D02-4C8C-87E3-EFF699DE127E")]
    public interface ITaskSettings
    {
        [DispId(6)]
        _TASK_INSTANCES_POLICY MultipleInstances
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(6)]
            [param: In]
            set;
        }
    }

    /// <summary>
    /// Empty base for IExecAction; it gives IActionCollection.Create a return type with an
    /// interface id.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("BAE54997-48B1-4CBE-9965-D6BE263EBEA4")]
    public interface IAction
    {
    }

    /// <summary>
    /// Enum values travel as plain integers, so each constant must keep the API's number;
    /// TASK_TRIGGER_LOGON is 9.
    /// </summary>
    [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_TRIGGER_TYPE2")]
    public enum _TASK_TRIGGER_TYPE2
    {
        TASK_TRIGGER_LOGON = 9
    }

    [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_ACTION_TYPE")]
    public enum _TASK_ACTION_TYPE
    {
        TASK_ACTION_EXEC = 0
    }

    [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_LOGON_TYPE")]
    public enum _TASK_LOGON_TYPE
    {
        /// <summary>
        /// S4U is set on the principal, while the interactive token is passed as the logon type
        /// argument to RegisterTaskDefinition.
        /// </summary>
        TASK_LOGON_S4U = 2,
        TASK_LOGON_INTERACTIVE_TOKEN = 3
    }

    [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_RUNLEVEL")]
    public enum _TASK_RUNLEVEL
    {
        TASK_RUNLEVEL_HIGHEST = 1
    }

    [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_INSTANCES_POLICY")]
    public enum _TASK_INSTANCES_POLICY
    {
        TASK_INSTANCES_IGNORE_NEW = 2
    }
}
