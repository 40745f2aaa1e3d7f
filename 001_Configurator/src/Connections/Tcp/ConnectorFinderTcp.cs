/*
 * Probes a single IP endpoint for a Modbus device, using plain Modbus TCP or Modbus over TCP
 * depending on the command's connector type. Arguments come from the command, with defaults. When
 * the device answers, the result maps the probed device address to the endpoint parameters.
 */
using System;
using System.Net;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using ConfiguratorTypes;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Protocol;
using Configurator.ModBus;
using NLog;

namespace Configurator.Connections.Tcp
{
    /// <summary>
    /// Класс для поиска ведомого устройства по TCP/UDP сети 
    /// </summary>
    [Synchronization]
    public class ConnectorFinderTcp : ContextBoundObject
    {

        /// <summary>
        /// поиск исвелчений по TCP/UDP сети
        /// </summary>
        public static XmlSerializableDictionary<int, ConnectorTcpClient> FindCorrectConnector(Command cmd)
        {
            // A background thread does not keep the process alive if the search is still running
            // at exit.
            Thread.CurrentThread.IsBackground = true;
            String ipAddress = cmd.Arguments.getStringVal("ipAdr", "");
            Int32 port = cmd.Arguments.getIntVal("ipPort", 502);
            // Copied into ConnectorTcp.ReadTimeout below, replacing the 250 set by its
            // constructor. The default here is 0.
            Int32 readTimeOut = cmd.Arguments.getIntVal("timeOut", 0);

            Byte devAdr = (Byte) cmd.Arguments.getIntVal("devAdr", 1);
            // Without explicit range bounds, both ends fall back to devAdr, which is itself 1 by
            // default.
            Byte devAdrBegin = (Byte) cmd.Arguments.getIntVal("devAdrBegin", devAdr);
            Byte devAdrEnd = (Byte) cmd.Arguments.getIntVal("devAdrEnd", devAdr);

            // An address string that doesn't parse gives an empty result.
            if (!IPAddress.TryParse(ipAddress, out var ip))
                return new XmlSerializableDictionary<Int32, ConnectorTcpClient>();
            var connectParams = new ConnectorTcpClient(new IPEndPoint(ip, port));
            var connectTcp = new ConnectorTcp(connectParams);
            connectTcp.ReadTimeout = readTimeOut;
            var ret = new XmlSerializableDictionary<Int32, ConnectorTcpClient>();

            var isTcp = cmd.ConnectorType == ENConnectorType.TCP;
            ModbusBase mbs;
            if (isTcp)
            {
                mbs = new ModbusTcp(connectTcp);
            }
            else
            {
                mbs = new ModbusOverTcp(connectTcp);
            }
            
            // Only devAdrBegin is probed, with 100 ms timeouts.
            if (mbs.Connect(devAdrBegin, 100, 100))
            {
                var key = devAdrBegin;
                if (!ret.ContainsKey(key))
                {
                    // Set only for a device that answered, recording whether plain Modbus TCP got
                    // the reply.
                    connectParams.IsModbusToTcp = isTcp;
                    ret.Add(key, connectParams);
                }
            }
            return ret;
        }
    }
}
