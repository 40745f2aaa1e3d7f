/*
 * Holds read and write settings, with a copy constructor that copies all seven properties so that
 * the copy can be changed on its own.
 */
namespace ConfiguratorTypes.Devices.Schemas
{
    public class ReadWriteParams
    {
        public ReadWriteParams() { }

        public ReadWriteParams(ReadWriteParams source)
        {
            ReadMode = source.ReadMode;
            WriteMode = source.WriteMode;
            WriteModeMs = source.WriteModeMs;
            ReadModeMs = source.ReadModeMs;
            MaxCountInOneRead = source.MaxCountInOneRead;
            ApplyRegister = source.ApplyRegister;
            SaveRegister = source.SaveRegister;
        }

        /// <summary>
        /// By default everything is read, with 100 ms for both modes, up to 120 per read, and -1
        /// for both register numbers.
        /// </summary>
        public ENReadMode ReadMode { get; set; } = ENReadMode.All;

        public ENWriteMode WriteMode { get; set; }

        public int WriteModeMs { get; set; } = 100;

        public int ReadModeMs { get; set; } = 100;

        public ushort MaxCountInOneRead { get; set; } = 120;

        public int ApplyRegister { get; set; } = -1;

        public int SaveRegister { get; set; } = -1;
    }
}
