using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    /// <summary>
    /// TypeIdentifier with this Guid makes the interface equivalent to the scheduler's own type.
    /// The Guid and DispId values must not change.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [TypeIdentifier]
    [Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B")]
    public interface IActionCollection : System.Collections.IEnumerable
    {
        /// <summary>
        /// Only Create is declared, and it is reached through DispId 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3)]
        IAction Create([In] _TASK_ACTION_TYPE Type);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047")]
    public interface IExecAction : IAction
    {
        /// <summary>
        /// Path and WorkingDirectory are passed as BSTR under DispIds 10 and 12.
        /// </summary>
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
}
