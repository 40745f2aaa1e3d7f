/*
 * Implements the connection commands: reading and replacing Manager's Modbus connection,
 * connecting and disconnecting it, scanning for serial or TCP parameters, listing serial ports,
 * pinging a host, and requesting shutdown. Each method reads arguments from the Command with
 * defaults and returns a CommandResult whose Arguments hold strings. Parameter objects go under
 * "param" as XML. Work on the shared connection is wrapped in this class's own lock, on top of the
 * lock CommandHandler takes.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using Configurator.Connections;
using Configurator.Connections.SerialPort;
using Configurator.Connections.Tcp;
using Configurator.ModBus;
using ConfiguratorTypes;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Protocol;

namespace Configurator.Protocol.Connection
{
    internal static class ParamsHandler
    {
        /// <summary>
        /// Guards the connection calls of this class; StopFindParams does not take it.
        /// </summary>
        static readonly object _syncObject = new object();

        public static CommandResult GetConnectorParams(Command cmd)
        {
            CommandResult result = new CommandResult();
            ConnectorParams conParams = Manager.Instance.Modbus.Connector.Parameters;
            // "type" holds the enum name. The payload is serialized as the concrete parameter
            // type, and a failed cast or serialization returns code 1.
            result.Arguments.Add("type", conParams.GetConnectionType().ToString());
            try
            {
                string par = conParams.GetConnectionType() == ENConnectorType.SerialPort
                    ? XMLSerializer.Serialize((ConnectorParamsSerialPort) conParams)
                    : XMLSerializer.Serialize((ConnectorTcpClient)conParams);
                result.Arguments.Add("param", par);
                result.IsSuccess = true;
            }
            catch(Exception)
            {
                result.CommandError.Code = 1;
                result.CommandError.Message = "Cant get connector parameters";
            }
            

            return result;
        }

        public static CommandResult SetConnectorParams(Command cmd)
        {
            CommandResult result = new CommandResult();
            // "param" carries the XML of the new connector parameters, with an empty string as the
            // default.
            string ser = cmd.Arguments.getStringVal("param", "");
            switch (cmd.ConnectorType)
            {
                case ENConnectorType.SerialPort:
                    // Deserialization exceptions are not caught here and propagate to the caller.
                    var sPortPar = XMLSerializer.Deserialize<ConnectorParamsSerialPort>(ser);
                    lock (_syncObject)
                    {
                        NModbusSerialPort newSerModbus = new NModbusSerialPort(new ConnectorSerialPort(sPortPar));
                        Manager.Instance.SetModbus(newSerModbus);
                    }

                    break;

                case ENConnectorType.TCP:
                case ENConnectorType.OverTcp:
                    lock (_syncObject)
                    {
                        var tcpPar = XMLSerializer.Deserialize<ConnectorTcpClient>(ser);
                        // EndPointStr is expected as "address:port". The first part is parsed as
                        // an IPAddress and the second as the port number.
                        var endPointSplt = tcpPar.EndPointStr.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        tcpPar.EndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(endPointSplt[0]), Int32.Parse(endPointSplt[1]));
                        ConnectorTcp tcpCon = new ConnectorTcp(tcpPar);
                        Modbus<ushort> tcpModbus = null;
                        // TCP and OverTcp share the TCP connector and differ only in the Modbus
                        // wrapper placed over it.
                        if (cmd.ConnectorType == ENConnectorType.TCP)
                        {
                            tcpModbus = new ModbusTcp(tcpCon);
                        }
                        else
                        {
                            tcpModbus = new ModbusOverTcp(tcpCon);
                        }
                        Manager.Instance.SetModbus(tcpModbus);
                    }

                    break;

                default:
                    break;
            }

            // Any other connector type leaves the connection unchanged, and success is still
            // reported.
            result.IsSuccess = true;
            return result;
        }

        public static CommandResult FindParams(Command cmd)
        {
            CommandResult result = new CommandResult();
            // A flag test, so any connector type value that shares a bit with SerialPort takes the
            // serial branch.
            bool isSerialPort = ((int)cmd.ConnectorType & (int)ENConnectorType.SerialPort) != 0;

            // The address range defaults to the single address devAdr, which defaults to 1. The
            // byte cast keeps the low 8 bits, so 300 becomes 44 in the default unchecked context.
            byte devAdr = (byte)cmd.Arguments.getIntVal("devAdr", 1);
            byte devAdrBegin = (byte)cmd.Arguments.getIntVal("devAdrBegin", devAdr);
            byte devAdrEnd = (byte)cmd.Arguments.getIntVal("devAdrEnd", devAdr);

            if (isSerialPort)
            {
                // Port and baud ranges default to -1 and are passed to the finder as given.
                short comBegin = (short)cmd.Arguments.getIntVal("comBegin", -1);
                short comEnd = (short)cmd.Arguments.getIntVal("comEnd", -1);

                int baudRateBegin = cmd.Arguments.getIntVal("baudRateBegin", -1);
                int baudRateEnd = cmd.Arguments.getIntVal("baudRateEnd", -1);

                short parity = (short)cmd.Arguments.getIntVal("parity", 0);
                short stopbit = (short)cmd.Arguments.getIntVal("stopbit", 1);

                XmlSerializableDictionary<int, ConnectorParamsSerialPort> serPar = null;

                lock (_syncObject)
                {
                    serPar = ConnectorFinderSerialPort.FindCorrectConnector<NModbusSerialPort, ushort>(devAdrBegin,
                        devAdrEnd, comBegin, comEnd, baudRateBegin, baudRateEnd, parity, stopbit);
                    result.Arguments.Add("param", XMLSerializer.Serialize(serPar));
                    // Only the serial branch adds "type".
                    result.Arguments.Add("type", "SerialPort");
                }

            }
            else
            {
                var tcpPar = ConnectorFinderTcp.FindCorrectConnector(cmd);
                result.Arguments.Add("param", XMLSerializer.Serialize(tcpPar));
            }

            // When the stored "param" value is null, the result carries code 1 and IsSuccess is
            // left unset.
            if (result.Arguments["param"] == null)
            {
                result.CommandError.Code = 1;
                result.CommandError.Message = "Cant find correct parameters";
                return result;
            }

            result.IsSuccess = true;
            return result;
        }

        public static CommandResult StopFindParams(Command cmd)
        {
            // Only serial scans are stopped; other types just report success.
            if (cmd.ConnectorType == ENConnectorType.SerialPort)
            {
                ConnectorFinderSerialPort.Stop();
            }

            return new CommandResult() { IsSuccess = true };
        }

        public static CommandResult GetPortList(Command cmd)
        {
            CommandResult result = new CommandResult();
            try
            {
                var arr = SerialPort.GetPortNames();
                for (int i = 0; i < arr.Length; i++)
                {
                    // Port names are keyed by their index as text: "0", "1" and so on.
                    result.Arguments.Add(i.ToString(), arr[i]);
                }

                result.IsSuccess = true;
            }
            catch 
            {
                result.CommandError.Code = 1;
                result.CommandError.Message = "Cant get ports";
            }

            return result;
        }

        public static CommandResult Connect(Command cmd)
        {
            CommandResult result = new CommandResult();

            int adr = cmd.Arguments.getIntVal("adr", 1);

            switch (cmd.ConnectorType)
            {
                case ENConnectorType.SerialPort:
                    int writeTimeout = cmd.Arguments.getIntVal("writeTimeout", 100);
                    // Timeouts are clamped to 50–1000 ms with a default of 100. For example, 20
                    // becomes 50 and 5000 becomes 1000.
                    if (writeTimeout < 50) writeTimeout = 50;
                    if (writeTimeout > 1000) writeTimeout = 1000;
                    int timeout = cmd.Arguments.getIntVal("readTimeout", 100);
                    if (timeout < 50) timeout = 50;
                    if (timeout > 1000) timeout = 1000;

                    lock (_syncObject)
                    {
                        result.IsSuccess = Manager.Instance.Modbus.Connect((byte)adr, timeout, writeTimeout);
                    }
                    
                    break;

                case ENConnectorType.TCP:
                    lock (_syncObject)
                    {
                        // The TCP variants use fixed 100 ms timeouts; the serial timeout arguments
                        // are ignored for them.
                        result.IsSuccess = Manager.Instance.Modbus.Connect((byte)adr, 100, 100);
                    }

                    break;

                case ENConnectorType.OverTcp:
                    lock (_syncObject)
                    {
                        result.IsSuccess = Manager.Instance.Modbus.Connect((byte)adr, 100, 100);
                    }

                    break;

                // Any other type returns the result without a connection attempt.
                default:
                    break;
            }
            

            return result;
        }

        public static CommandResult Disconnect(Command cmd)
        {
            CommandResult result = new CommandResult();

            lock (_syncObject)
            {
                Manager.Instance.Modbus.Disconnect();
            }

            // Success is reported whatever Disconnect did.
            result.IsSuccess = true;


            return result;
        }

        public static CommandResult CloseServer(Command cmd)
        {
            var result = new CommandResult();
            Manager.Instance.CloseApp();
            result.IsSuccess = true;
            return result;
        }



        public static CommandResult PingGateway(Command cmd)
        {
            CommandResult result = new CommandResult();
            
           // Ping.Send takes a host name or address string. A PingException leaves IsSuccess
           // false, and the Ping is disposed in finally.
           string ipAddr = cmd.Arguments.getStringVal("ipAddr", "");
           result.IsSuccess = false;
            Ping ping = null;
           try
           {
               ping = new Ping();
               var pingResult = ping.Send(ipAddr);
               result.IsSuccess = pingResult.Status == IPStatus.Success;
           }
           catch (PingException )
           {
               
           }
           finally
           {
               if(ping != null)  ping.Dispose();
           }
           return result;
        }
    }
}
