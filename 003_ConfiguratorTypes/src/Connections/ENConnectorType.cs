/*
 * Connector kinds with display descriptions; each value is a separate bit, so SerialPort | TCP is
 * 3.
 */
using System;
using System.ComponentModel;

namespace ConfiguratorTypes.Connections
{
    [Flags]
    [Serializable]
    public enum ENConnectorType
    {
        [Description("Serial port")] SerialPort = 0x1,
        [Description("Modbus TCP")] TCP = 0x2,
        [Description("Modbus через TCP")] OverTcp = 0x4
    }
}
