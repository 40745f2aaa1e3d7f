using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WinConfiguratorWPF
{
    /// <summary>
    /// Коллекция всех устройств
    /// </summary>
    public class Devices
    {
        /// <summary>
        /// Список устройств для проекта
        /// </summary>
        private readonly List<Device> _list = new List<Device>();

        /// <summary>
        /// Read-only view. Changes go only through AddDevice, DelDevice and DelAllDevices.
        /// </summary>
        public IReadOnlyCollection<Device> List => _list;

        /// <summary>
        /// Добавить устройство
        /// </summary>
        /// <param name="dev">Устройство</param>
        public void AddDevice(Device dev) => _list.Add(dev);

        /// <summary>
        /// Удалить устройство
        /// </summary>
        /// <param name="dev">Устройство</param>
        public void DelDevice(Device dev) => _list.Remove(dev);

        /// <summary>
        /// Удалить все устройства
        /// </summary>
        public void DelAllDevices() => _list.Clear();

        /// <summary>
        /// Проверить наличие устройства с заданным адресом на последовательном порту
        /// </summary>
        /// <param name="adr"></param>
        /// <param name="devForCompare"></param>
        /// <returns></returns>
        public bool IsContainDevWithAdr(byte adr, string port, ENBaudRate speed = 0, 
            Device devForCompare = null)
        {
            // Looks for an address clash with a serial device. devForCompare is skipped so that a
            // device being edited does not clash with itself.
            foreach (var dev in List)
            {
                if (dev == devForCompare) continue;

                // A speed of 0 means baud rate is ignored, and only address and port name must
                // match. A nonzero speed also requires the same baud rate.
                if (speed != 0)
                {
                    // An empty port name never reports a clash.
                    if (dev.Address == adr && port.Length > 0)
                    {
                        var d = dev?.ConnectorParams as ConnectorParamsSerialPort;
                        if (d != null &&
                            d.PortName.ToUpper() == port.ToUpper() &&
                            d.BaudRate == speed)
                            return true;
                    }
                }
                else
                {
                    if (dev?.Address == adr && port.Length > 0)
                    {
                        var d = dev?.ConnectorParams as ConnectorParamsSerialPort;
                        // Port names are compared without regard to case, so "com3" matches
                        // "COM3".
                        if (d != null && d.PortName.ToUpper() == port.ToUpper())
                            return true;                        
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Проверить наличие устройства с заданным адресом по TCP протоколу 
        /// </summary>
        /// <param name="adr"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public bool IsContainDevWithAdr(byte adr, ConnectorTcpClient connector) => List.Any(d =>
          d.Address == adr && (d.ConnectorParams as ConnectorTcpClient)?.IsEqual(connector) == true);

        /// <summary>
        /// Проверка соответствия ip адреса
        /// </summary>
        /// <param name="ipAdr"></param>
        /// <returns></returns>
        public static bool IsValidIpAdr(string ipAdr) => new Regex(
            @"^((25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\.){3}(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9][0-9]?)$")
            .Matches(ipAdr).Count != 0;
        /// <summary>
        /// Проверка корректности ip порта
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool IsValidIpPort(string port) => new Regex(
            @"^((6553[0-5])|(655[0-2][0-9])|(65[0-4][0-9]{2})|(6[0-4][0-9]{3})|([1-5][0-9]{4})|([0-5]{0,5})|([0-9]{1,4}))$")
            .Matches(port).Count != 0;
        /// <summary>
        /// Проверка корректности SlaveId
        /// </summary>
        /// <param name="slaveId"></param>
        /// <returns></returns>
        public static bool IsValidSlaveId(string slaveId) => new Regex(
            @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-3][0-9]|24[0-7])$").Matches(slaveId).Count != 0;
    }
}
