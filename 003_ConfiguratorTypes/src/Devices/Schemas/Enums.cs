/*
 * Enumerations used by the register schema: register kind, data type, reversal mode, access mode,
 * calculation stage, read and write grouping, coil kind and connection parameter. Several carry
 * explicit numeric values.
 */
namespace ConfiguratorTypes.Devices.Schemas
{
    public enum ENRegisterType
    {
        Input = 0, Holding = 1
    }

    public enum ENDataType
    {
        Signed = 0, Unsigned = 1, Hex = 2,
        FloatBE = 3, FloatLE = 4,
        Int32BE = 5, Int32LE = 6,
        UInt32BE = 7, UInt32LE = 8
    }

    public enum ENReverseMode
    {
        None = 0, BitReverse = 1, ByteReverse = 2, BitByteReverse = 3, ByteBitReverse = 4
    }

    public enum ENRegisterMode
    {
        /// <summary>
        /// RegisterMutableData.RecalculateExpressions sets these from the text "read" or
        /// "readwrite", ignoring case.
        /// </summary>
        Read = 0, ReadWrite = 1
    }

    public enum ENCalculationMethodType
    {
        OnLoad = 0,
        Common = 1,
        OnRead = 2,
        BeforeWrite = 3,
        AfterWrite = 4,
        beforeSaveConfig = 5,
    }

    public enum ENWriteMode
    {
        Single = 0,
    }

    public enum ENReadMode
    {
        Single = 0, Block = 1, All = 2
    }

    public enum ENCoilType
    {
        Input = 0, Output = 1
    }

    public enum ENConnectionParam
    {
        /// <summary>
        /// None is the default connection parameter in the Register and RegisterMutableData
        /// constructors.
        /// </summary>
        None = 0,
        Speed = 1,
        Addr = 2,
        Party = 3,
        StopBits = 4,
        DataBits = 5
    }
}
