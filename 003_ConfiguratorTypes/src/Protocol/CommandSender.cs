/*
 * Builds named protocol commands for device access, passes each to an abstract transport, and
 * turns the replies into typed results. Each public method creates a Command through
 * Commands.CreateCommand, adds string arguments, and calls SendCommand with its own timeout in
 * milliseconds. Subclasses decide how a command actually travels. Reply payloads arrive as XML
 * strings and are read back with XMLSerializer into DataWrapper arrays or connector parameter
 * objects. IsConnected is shared state: SendConnect sets it from the reply, SendDisconnect clears
 * it, and the private read and write helpers connect first only while it is false.
 */
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices.Schemas;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;


namespace ConfiguratorTypes.Protocol
{
    /// <summary>
    /// Converts objects to and from XML text with XmlSerializer, catching every exception so
    /// callers get a fallback value instead of an error.
    /// </summary>
    public static class  XMLSerializer
    {
        /// <summary>
        /// Serializes with the runtime type of obj rather than T, so a derived object is written
        /// with its own members. Any exception, including the one a null obj raises at GetType,
        /// gives an empty string.
        /// </summary>
        public static string Serialize<T>(T obj) where T : class, new()
        {
            string xml = "";
            try
            {

                using (StringWriter textWriter = new StringWriter())
                {

                    var  xmlSerializer = new XmlSerializer(obj.GetType());
                    xmlSerializer.Serialize(textWriter, obj);
                    xml = textWriter.ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
            return xml;
        }

        public static T Deserialize<T>(string objStr) where  T :class , new()
        {
            // Starts from a fresh T so that, on any failure, the caller still gets a default
            // instance and not null. For example, an empty objStr makes XmlSerializer throw, and
            // the new T() is returned.
            T obj = new T();

            try
            {
                var xmlSerializer = new XmlSerializer(obj.GetType());
                using (TextReader textWriter = new StringReader(objStr))
                {
                    obj = (T) xmlSerializer.Deserialize(textWriter);
                }
            }
            catch (Exception)
            {
            }

            return obj;
        }
    }

    /// <summary>
    /// Base for sending protocol commands, where a subclass supplies the delivery by implementing
    /// SendCommand.
    /// </summary>
    public abstract class CommandSender
    {
        /// <summary>
        /// Only SendConnect and SendDisconnect change this. While it is true, ReadData,
        /// WriteSingleData and WriteMultipleData skip their connect step.
        /// </summary>
        public bool IsConnected { get; private set; }


        /// <summary>
        /// Sends connect with the device address; when a schema is given, its write and read mode
        /// times are sent as timeouts too. The reply's success is copied into IsConnected, so a
        /// failed connect also turns an earlier true into false.
        /// </summary>
        public virtual bool SendConnect(byte devAdr, ENConnectorType connType,DeviceSchema schema = null)
        {
            Command cmd = Commands.CreateCommand("connect", connType);
            cmd.Arguments.Add("adr", devAdr.ToString());

            if (schema != null)
            {
                cmd.Arguments.Add("writeTimeout", schema.ReadWriteParams.WriteModeMs.ToString());
                cmd.Arguments.Add("readTimeout", schema.ReadWriteParams.ReadModeMs.ToString());
            }

          CommandResult res = SendCommand(cmd, 1500);
            IsConnected = res.IsSuccess;
            return res.IsSuccess;
        }

        /// <summary>
        /// Always uses the serial-port connector type. IsConnected is cleared whatever the reply
        /// says, because the result is not checked.
        /// </summary>
        public virtual void SendDisconnect()
        {
            Command cmd = Commands.CreateCommand("disconnect", ENConnectorType.SerialPort);

            SendCommand(cmd, 1000);
            IsConnected = false;
        }

        /// <summary>
        /// Takes every argument value in the reply as a port name and ignores the argument keys. A
        /// reply with no arguments gives an empty list.
        /// </summary>
        public virtual IReadOnlyCollection<string> SendGetPortList()
        {
            Command cmd = Commands.CreateCommand("getPortList", ENConnectorType.SerialPort);

            CommandResult res = SendCommand(cmd, 2000);

            List<string> ports = new List<string>();
            foreach (var item in res.Arguments)
            {
                ports.Add(item.Value);
            }

            return ports;
        }

        /// <summary>
        /// Asks the other side to ping ip over the TCP connector type and returns only the reply's
        /// success flag.
        /// </summary>
        public bool SendPingGateway(string ip)
        {
            Command cmd = Commands.CreateCommand("pingGateway", ENConnectorType.TCP);

            cmd.Arguments.Add("ipAddr",ip);
            CommandResult res = SendCommand(cmd, 2000);

          
            return res.IsSuccess;

           
        }

        /// <summary>
        /// Asks the other side to scan a device address range and, for serial links, port and
        /// baud-rate ranges for devices that answer. Bounds of -1 are sent unchanged as "-1".
        /// SendCommand gets 600000 ms, which is ten minutes, to allow a long scan.
        /// </summary>
        public virtual XmlSerializableDictionary<int, ConnectorParams> SendFindParams(byte devAdrBegin, byte devAdrEnd,
            ENConnectorType connType,short comBegin = -1, short comEnd = -1, int baudRateBegin = -1, int baudRateEnd = -1,
            short parity = 0, short stopBit = 1, string ipAdr = null, int ipPort = 0, string timeOut = "300")
        {

            Command cmd = Commands.CreateCommand("findParams", connType);

            // devAdr repeats the first address of the range next to devAdrBegin.
            cmd.Arguments.Add("devAdr",devAdrBegin.ToString());
            cmd.Arguments.Add("devAdrBegin", devAdrBegin.ToString());
            cmd.Arguments.Add("devAdrEnd", devAdrEnd.ToString());


            // Every argument is added whatever the connector type, and ipAdr is added even when it
            // is null.
            cmd.Arguments.Add("ipAdr", ipAdr);
            cmd.Arguments.Add("ipPort", ipPort.ToString());
            cmd.Arguments.Add("timeOut", timeOut.ToString());


            cmd.Arguments.Add("comBegin", comBegin.ToString());
            cmd.Arguments.Add("comEnd", comEnd.ToString());
            cmd.Arguments.Add("baudRateBegin", baudRateBegin.ToString());
            cmd.Arguments.Add("baudRateEnd", baudRateEnd.ToString());
            cmd.Arguments.Add("parity", parity.ToString());
            cmd.Arguments.Add("stopbit", stopBit.ToString());


            CommandResult res = SendCommand(cmd, 600000);


            XmlSerializableDictionary<int, ConnectorParams> result = new XmlSerializableDictionary<int, ConnectorParams>();

            // The found parameters arrive as one XML dictionary keyed by int under param.
            string type = res.Arguments.getStringVal("type",""), par = res.Arguments.getStringVal("param","");

            // The payload is parsed by connector type: serial-port results as
            // ConnectorParamsSerialPort, all others as ConnectorTcpClient, and then copied into a
            // dictionary of the base type. A missing or malformed param deserializes to a freshly
            // constructed dictionary, so nothing is copied.
            if (connType == ENConnectorType.SerialPort)
            {
                var temp = XMLSerializer.Deserialize<XmlSerializableDictionary<int, ConnectorParamsSerialPort>>(par);

               

                foreach (var item in temp)
                {
                    result.Add(item.Key, item.Value);
                }
            }
            else
            {
                var temp = XMLSerializer.Deserialize<XmlSerializableDictionary<int, ConnectorTcpClient>>(par);

                foreach (var item in temp)
                {
                    result.Add(item.Key, item.Value);
                }
            }

            return result;
        }

        public virtual bool SendStopFindParams(ENConnectorType connType)
        {
            Command cmd = Commands.CreateCommand("stopFindParams", connType);

            CommandResult res = SendCommand(cmd, 6000);

            return res.IsSuccess;
        }

        /// <summary>
        /// Connects to devAdr on every call, even when IsConnected is already true, and then sends
        /// readModel. It disconnects afterwards only for serial ports. It returns 0 when connecting
        /// or the command fails, or when data does not hold exactly one value. For example, data
        /// parsed as [17] gives 17, while [17, 3] or an empty reply gives 0.
        /// </summary>
        public virtual ushort SendReadModel(byte devAdr, ENConnectorType connType, int timeOut = 0)
        {

            Command cmd = Commands.CreateCommand("readModel", connType);

            cmd.Arguments.Add("devAdr", devAdr.ToString());
            cmd.Arguments.Add("timeOut", timeOut.ToString());

            if (!SendConnect(devAdr, connType))
                return 0;

            CommandResult res = SendCommand(cmd, 3000);

            if(connType == ENConnectorType.SerialPort)
                SendDisconnect();

            if (!res.IsSuccess)
                return 0;

            DataWrapper<ushort> result = XMLSerializer.Deserialize<DataWrapper<ushort>>(res.Arguments.getStringVal("data",""));

            if (result.data == null || result.data.Length != 1)
                return 0;

            return result.data[0];
        }


        /// <summary>
        /// Works like SendReadModel but sends readModification, and it disconnects after the
        /// command for every connector type.
        /// </summary>
        public virtual ushort SendReadModification(byte devAdr, ENConnectorType connType, int timeOut = 0)
        {

            Command cmd = Commands.CreateCommand("readModification", connType);

            cmd.Arguments.Add("devAdr", devAdr.ToString());
            cmd.Arguments.Add("timeOut", timeOut.ToString());
            if (!SendConnect(devAdr, connType))
                return 0;

            CommandResult res = SendCommand(cmd, 3000);

            SendDisconnect();

            if (!res.IsSuccess)
                return 0;

            DataWrapper<ushort> result =
                XMLSerializer.Deserialize<DataWrapper<ushort>>(res.Arguments.getStringVal("data",""));

            if (result.data == null || result.data.Length != 1)
                return 0;

            return result.data[0];
        }

        /// <summary>
        /// The command's connector type comes from the parameters themselves, and param carries the
        /// XML of their concrete type. A type that is neither ConnectorParamsSerialPort nor
        /// ConnectorTcpClient is sent with no param argument.
        /// </summary>
        public virtual bool SendSetConnectorParams(ConnectorParams connectorParams)
        {
            Command cmd = Commands.CreateCommand("setConnectorParams", connectorParams.GetConnectionType());

            if (connectorParams is ConnectorParamsSerialPort temp1)
            {
                cmd.Arguments.Add("param", XMLSerializer.Serialize<ConnectorParamsSerialPort>(temp1));
            }

            if (connectorParams is ConnectorTcpClient temp2)
            {
                cmd.Arguments.Add("param", XMLSerializer.Serialize<ConnectorTcpClient>(temp2));
            }


            CommandResult res = SendCommand(cmd, 3000);
        

            return res.IsSuccess;
        }

        /// <summary>
        /// Sent with the serial-port connector type. An unparsable param yields a
        /// default-constructed parameter object instead of null.
        /// </summary>
        public virtual ConnectorParams SendGetConnectorParams()
        {
            Command cmd = Commands.CreateCommand("getConnectorParams", ENConnectorType.SerialPort);

            CommandResult res = SendCommand(cmd, 3000);

            string type = res.Arguments.getStringVal("type", ""), par = res.Arguments.getStringVal("param", "");

            // The reply is parsed as the parameters of the connection "type" names.
            if (type == ENConnectorType.TCP.ToString() || type == ENConnectorType.OverTcp.ToString())
                return XMLSerializer.Deserialize<ConnectorTcpClient>(par);
            return XMLSerializer.Deserialize<ConnectorParamsSerialPort>(par);
        }

        /// <summary>
        /// Reuses the getConnectorParams command with a one-second timeout and looks only at
        /// whether the reply succeeds.
        /// </summary>
        public virtual bool SendTestConnectToServer()
        {
            Command cmd = Commands.CreateCommand("getConnectorParams", ENConnectorType.SerialPort);

            CommandResult res = SendCommand(cmd, 1000);

            return res.IsSuccess;
        }


        /// <summary>
        /// Sends closeServer and reports the reply's success; IsConnected is left as it was.
        /// </summary>
        public virtual bool SendCloseServer()
        {
            Command cmd = Commands.CreateCommand("closeServer", ENConnectorType.SerialPort);

            CommandResult res = SendCommand(cmd, 1000);

            return res.IsSuccess;
        }

        /// <summary>
        /// The four read methods differ only in command name and element type. Each returns the
        /// data array from ReadData, which is empty when connecting or the command fails.
        /// </summary>
        public virtual bool[] SendReadCoils(byte devAdr, ushort startAdr, ushort count, DeviceSchema schema,ENConnectorType connType)
        {
            return ReadData<bool>("readCoils", devAdr, startAdr, count, schema, connType).data;
        }

        public virtual bool[] SendReadInputs(byte devAdr, ushort startAdr, ushort count, DeviceSchema schema, ENConnectorType connType)
        {
            return ReadData<bool>("readInputs", devAdr, startAdr, count, schema, connType).data;
        }

        public virtual ushort[] SendReadHoldingRegisters(byte devAdr, ushort startAdr, ushort count, DeviceSchema schema, ENConnectorType connType)
        {
            return ReadData<ushort>("readHoldingRegisters", devAdr, startAdr, count, schema, connType).data;
        }

        public virtual ushort[] SendReadInputRegisters(byte devAdr, ushort startAdr, ushort count,
            DeviceSchema schema, ENConnectorType connType)
        {
            return ReadData<ushort>("readInputRegisters", devAdr, startAdr, count, schema, connType).data;
        }

        /// <summary>
        /// Each write method returns true only when the reply's data array is non-empty and its
        /// first element is true. The empty wrapper returned on a failed connect or command gives
        /// false.
        /// </summary>
        public virtual bool SendWriteCoil(byte devAdr, ushort adr, bool registerValue, DeviceSchema schema, ENConnectorType connType)
        {

            DataWrapper<bool> result = WriteSingleData<bool>("writeCoil", devAdr, adr, registerValue, false, schema, connType);

            if (result.data.Length > 0)
                if (result.data[0])
                    return true;

            return false;
        }

        public virtual bool SendWriteCoils(byte devAdr, ushort startAdr, bool[] registerValues, DeviceSchema schema, ENConnectorType connType)
        {
            DataWrapper<bool> result = WriteMultipleData<bool>("writeCoils", devAdr, startAdr, registerValues, schema, connType);

            if (result.data.Length > 0)
                if (result.data[0])
                    return true;

            return false;
        }

        /// <summary>
        /// isAlwaysValid is passed through to the command unchanged; the coil write always sends
        /// false for it.
        /// </summary>
        public virtual bool SendWriteHoldingRegister(byte devAdr, ushort adr, ushort registerValue,bool isAlwaysValid, DeviceSchema schema, ENConnectorType connType)
        {
            DataWrapper<bool> result = WriteSingleData<ushort>("writeHoldingRegister", devAdr, adr, registerValue, isAlwaysValid, schema, connType);

            if (result.data.Length > 0)
                if (result.data[0])
                    return true;

            return false;
        }

        public virtual bool SendWriteHoldingRegisters(byte devAdr, ushort startAdr, ushort[] registerValues, DeviceSchema schema, ENConnectorType connType)
        {
            DataWrapper<bool> result = WriteMultipleData<ushort>("writeHoldingRegisters", devAdr, startAdr, registerValues, schema, connType);

            if (result.data.Length > 0)
                if (result.data[0])
                    return true;

            return false;
        }

        /// <summary>
        /// Addresses the device by serial number and modification instead of its current address,
        /// so the connect step uses address 0. Only serial ports connect and disconnect around the
        /// command, and they wait 3000 ms, while other connector types wait 15000 ms.
        /// </summary>
        public virtual bool SendWriteDeviceAddress(ushort serial,ushort newDevAdr, ENConnectorType connType, ushort modification = 0)
        {
            DataWrapper<bool> result = new DataWrapper<bool>();
            Command cmd = Commands.CreateCommand("writeDeviceAdress", connType);

            cmd.Arguments.Add("serial", serial.ToString());
            cmd.Arguments.Add("modification", modification.ToString());
            cmd.Arguments.Add("devAdr", newDevAdr.ToString());

            if(connType == ENConnectorType.SerialPort)
                if (!SendConnect(0, connType))
                    return false;

            CommandResult res = SendCommand(cmd, connType == ENConnectorType.SerialPort ? 3000 : 15000);

            if(connType == ENConnectorType.SerialPort)
                SendDisconnect();
            

            return res.IsSuccess;
        }

        /// <summary>
        /// On failure, the reply's error message is written to the console and false is returned;
        /// otherwise the result is true.
        /// </summary>
        public virtual bool SendLock()
        {
            DataWrapper<bool> result = new DataWrapper<bool>();
            Command cmd = Commands.CreateCommand("lock", ENConnectorType.SerialPort);

      
            CommandResult res = SendCommand(cmd, 2000);
            if (!res.IsSuccess)
            {
                Console.WriteLine(res.CommandError.Message);
                return false;

            }


            return res.IsSuccess;
        }

        /// <summary>
        /// Mirrors SendLock with the unlock command and the same console report on failure.
        /// </summary>
        public virtual bool SendUnlock()
        {
            DataWrapper<bool> result = new DataWrapper<bool>();
            Command cmd = Commands.CreateCommand("unlock", ENConnectorType.SerialPort);


            CommandResult res = SendCommand(cmd, 2000);
            if (!res.IsSuccess)
            {
                Console.WriteLine(res.CommandError.Message);
                return false;

            }


            return res.IsSuccess;
        }

        /// <summary>
        /// Subclasses deliver cmd and wait up to timeout milliseconds for the reply. The base class
        /// reads IsSuccess and Arguments from the result, and CommandError when IsSuccess is false.
        /// </summary>
        protected abstract CommandResult SendCommand(Command cmd, int timeout = 60000);

        /// <summary>
        /// Connects with the schema's timeouts only while IsConnected is false and never
        /// disconnects, so later reads reuse the same link. The wrapper starts with an empty array
        /// and is returned unchanged if connecting or the command fails.
        /// </summary>
        private DataWrapper<T> ReadData<T>(string cmdName, byte dev, ushort startAdr, ushort count,
            DeviceSchema schema,ENConnectorType connType) where T : struct
        {
            DataWrapper<T> result = new DataWrapper<T>();
            Command cmd = Commands.CreateCommand(cmdName,connType);

            cmd.Arguments.Add("devAdr", dev.ToString());
            cmd.Arguments.Add("startAdr", startAdr.ToString());
            cmd.Arguments.Add("count", count.ToString());

            if (!IsConnected)
            {
                if (!SendConnect(dev, connType, schema))
                {
                    Console.WriteLine("Can't connect to device: " + dev);
                    return result;
                }
            }
               

            CommandResult res = SendCommand(cmd, 10000);


            if (!res.IsSuccess)
            {
                Console.WriteLine(res.CommandError.Message);
                return result;
            }

            // A count of 121 or more returns the empty wrapper even after a successful reply.
            if (count > 120)
            {
                Console.WriteLine("Count must be less 120");
                return result;
            }

            // A reply without data yields "", which deserializes to a new wrapper holding an empty
            // array.
            result = XMLSerializer.Deserialize<DataWrapper<T>>(res.Arguments.getStringVal("data", ""));
            return result;

        }

        /// <summary>
        /// Sends one value as its ToString text, so a coil value of true goes as "True" and
        /// register value 500 as "500". The reply's data is read as a DataWrapper&lt;bool&gt;,
        /// whose first element carries the outcome.
        /// </summary>
        private DataWrapper<bool> WriteSingleData<T>(string cmdName, byte dev, ushort startAdr, T val,bool isAlwaysValid,
            DeviceSchema schema, ENConnectorType connType) where T : struct
        {
            DataWrapper<bool> result = new DataWrapper<bool>();
            Command cmd = Commands.CreateCommand(cmdName, connType);

            cmd.Arguments.Add("devAdr", dev.ToString());
            cmd.Arguments.Add("adr", startAdr.ToString());
            cmd.Arguments.Add("val", val.ToString());
            cmd.Arguments.Add("isAlwaysValid", isAlwaysValid.ToString()); ;

            if(!IsConnected)
                if (!SendConnect(dev, connType,schema))
                {
                    Console.WriteLine("Can't connect to device: " + dev);
                    return result;
                }


            CommandResult res = SendCommand(cmd, 10000);

            if (!res.IsSuccess)
            {
                Console.WriteLine(res.CommandError.Message);
                return result;

            }
           


            result = XMLSerializer.Deserialize<DataWrapper<bool>>(res.Arguments.getStringVal("data", ""));
            return result;
        }

        private DataWrapper<bool> WriteMultipleData<T>(string cmdName, byte dev, ushort startAdr, T[] vals, DeviceSchema schema, ENConnectorType connType) where T : struct
        {
            DataWrapper<bool> result = new DataWrapper<bool>();
            Command cmd = Commands.CreateCommand(cmdName, connType);

            cmd.Arguments.Add("devAdr", dev.ToString());
            cmd.Arguments.Add("startAdr", startAdr.ToString());
            // The values travel under vals as the XML of a DataWrapper around the array.
            cmd.Arguments.Add("vals", XMLSerializer.Serialize<DataWrapper<T>>(new DataWrapper<T>(vals)));

            // Unlike reads, the 120 limit is checked before the write is sent, so the device is not
            // changed when false is returned.
            if (vals.Length > 120)
            {
                Console.WriteLine("Count must be less 120");
                return result;
            }

            // Connects only while IsConnected is false, as the other helpers do, and leaves the
            // link open afterwards.
            if (!IsConnected)
                if (!SendConnect(dev, connType, schema))
                {
                    Console.WriteLine("Can't connect to device: " + dev);
                    return result;
                }

            CommandResult res = SendCommand(cmd, 10000);

            if (!res.IsSuccess)
            {
                Console.WriteLine(res.CommandError.Message);
                return result;
            }


            // As in WriteSingleData, a missing data argument gives an empty array, which the
            // callers treat as false.
            result = XMLSerializer.Deserialize<DataWrapper<bool>>(res.Arguments.getStringVal("data", ""));
            return result;
        }


    }
}
