/*
 * Settings object for a device search: the connector type, the first and last Modbus address (1
 * and 10 by default), a COM port range, serial line settings, and an IP address, port and timeout
 * for network search.
 */
using ConfiguratorTypes.Connections;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;

namespace WinConfiguratorWPF.Views.Windows
{
    public class DevFindFilter
    {
        public ENConnectorType ConnectorType { get; set; }

        public byte ModbusArdFirst { get; set; } = 1;
        public byte ModbusArdLast { get; set; } = 10;

        public short ComFirst { get; set; } = 1;
        public short ComLast { get; set; } = 1;
        public int Baud { get; set; } = -1;
        public short Parity { get; set; } = 0;
        public short StopBit { get; set; } = 0;
        public bool IsFirstSearch { get;  set; } = true;
        public string IpAdr { get; set; } = "";
        public int IpPort { get; set; } = 0;
        public string TimeOut { get; set; } = "";
    }
}
