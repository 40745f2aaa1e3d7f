/*
 * Holds a snapshot of one project device that can be written to and read back from project XML.
 * The Device constructor copies the name, address, CAN flag, connection settings, schema model
 * name, model and modification codes, and the device's UI configuration as an XML string. The
 * parameterless constructor leaves defaults for DeserializeFromXml to fill. SerializeToXml emits a
 * DeviceDescriptor element whose child names DeserializeFromXml looks up, so the two must change
 * together. The connection is kept either as serial PortSettings or as a TCP connector, and
 * serialization takes the SerialPort branch whenever PortSettings is non-null.
 */
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Tools;
using System.Collections.Generic;
using System.Xml;

namespace WinConfiguratorWPF
{
    /// <summary>
    /// Содержит описание устройства: его параметры и контент UI
    /// </summary>
    public class DeviceProjDescriptor
    {
        /// <summary>
        /// Backing lists exposed read-only through ModelCodes and ModificationCodes; only the
        /// Device constructor and DeserializeFromXml add to them, and both append.
        /// </summary>
        private readonly List<int> _modelCodes = new List<int>();
        private readonly List<int> _modificationCodes = new List<int>();

        /// <summary>
        /// Адрес
        /// </summary>
        public byte Adr { get; private set; } = 1;
        /// <summary>
        /// Имя устройства
        /// </summary>
        public string Name { get; private set; } = "";
        /// <summary>
        /// Имя схемы устройства
        /// </summary>
        public string SchemaName { get; private set; } = "";
        /// <summary>
        /// Содержимое конфигуратора GUI
        /// </summary>
        public string UiConfigContent { get; private set; } = "";
        /// <summary>
        /// Название порта (для Com порта)
        /// </summary>
        public string Port { get; private set; } = "";
        /// <summary>
        /// Codes
        /// </summary>
        public IReadOnlyCollection<int> ModelCodes => _modelCodes;
        /// <summary>
        /// Codes
        /// </summary>
        public IReadOnlyCollection<int> ModificationCodes => _modificationCodes;

        /// <summary>
        /// Параметры подключения к serial port
        /// </summary>
        public ConnectorParamsSerialPort PortSettings { get; private set; }
        /// <summary>
        /// Параметры подключения к tpc серверу
        /// </summary>
        public ConnectorTcpClient ConnectorTcp { get; private set; }
        /// <summary>
        /// Флаг Can подключения
        /// </summary>
        public bool IsCanConnect { get; private set; }

        /// <summary>
        /// Leaves every property at its initializer value (address 1, empty strings, no connector)
        /// so DeserializeFromXml can populate it.
        /// </summary>
        public DeviceProjDescriptor()
        {
        }

        public DeviceProjDescriptor(Device device)
        {
            Name = device.Name;
            Adr = device.Address;
            IsCanConnect = device.IsCanConnect;
            // A serial connector fills both Port and PortSettings; any other connector goes to the
            // cast below, and a null connector leaves ConnectorTcp null.
            if (device.ConnectorParams != null &&
                device.ConnectorParams is ConnectorParamsSerialPort)
            {
                Port = ((ConnectorParamsSerialPort)device.ConnectorParams).PortName;
                // PortSettings is a new object built from the device's params, not the device's
                // own instance.
                PortSettings = new ConnectorParamsSerialPort(device.ConnectorParams);
            }
            else
            {
                ConnectorTcp = (ConnectorTcpClient)device.ConnectorParams;
            }

            SchemaName = device.Schema.Model;
            // Codes are copied one by one, so the descriptor's lists are separate from the
            // schema's collections.
            foreach (var cd in device.Schema.ModelCodes)
            {
                _modelCodes.Add(cd);
            }
            foreach (var cd in device.Schema.ModificationCodes)
            {
                _modificationCodes.Add(cd);
            }

            // The device's pre-save step runs before SaveConfig, so the XML captured on the next
            // line is taken after that step.
            device.ExecBeforeSaveConfig();
            // Only the outer XML text is kept; SerializeToXml later stores it as element text, so
            // the markup is escaped rather than nested as child elements.
            UiConfigContent = device.UiConfig.SaveConfig().OuterXml;
        }

        /// <summary>
        /// Сериализация в xml
        /// </summary>
        /// <param name="xDoc">Матрешка xml</param>
        /// <returns>Конечный xml узел для данного устройства</returns>
        public XmlElement SerializeToXml(XmlDocument xDoc)
        {
            // DeserializeFromXml finds each field by these element names, so renaming one here
            // needs the same change there.
            XmlElement retVal = xDoc.CreateElement("DeviceDescriptor");

            XmlElement key = xDoc.CreateElement("Name");
            key.InnerText = Name;
            retVal.AppendChild(key);

            key = xDoc.CreateElement("Adr");
            key.InnerText = Adr.ToString();
            retVal.AppendChild(key);

            key = xDoc.CreateElement("Port");
            key.InnerText = Port;
            retVal.AppendChild(key);

            key = xDoc.CreateElement("SchemaName");
            key.InnerText = SchemaName;
            retVal.AppendChild(key);

            key = xDoc.CreateElement("ConfigContent");
            key.InnerText = UiConfigContent;
            retVal.AppendChild(key);

            key = xDoc.CreateElement("IsCanConnect");
            key.InnerText = IsCanConnect.ToString();
            retVal.AppendChild(key);

            // Each code becomes its own Model child: codes 3 and 7 give
            // <ModelCodes><Model>3</Model><Model>7</Model></ModelCodes>, and an empty list still
            // writes an empty ModelCodes element.
            XmlElement modelCodes = xDoc.CreateElement("ModelCodes");
            retVal.AppendChild(modelCodes);
            foreach (var cd in ModelCodes)
            {
                XmlElement m = xDoc.CreateElement("Model");
                m.InnerText = cd.ToString();
                modelCodes.AppendChild(m);
            }

            XmlElement modificationCodes = xDoc.CreateElement("ModificationCodes");
            retVal.AppendChild(modificationCodes);
            foreach (var cd in ModificationCodes)
            {
                XmlElement m = xDoc.CreateElement("Modification");
                m.InnerText = cd.ToString();
                modificationCodes.AppendChild(m);
            }

            // Only one connection block is written: SerialPort when serial settings exist,
            // otherwise ConnectorTcpClient.
            if (PortSettings != null)
            {
                XmlElement serialPort = xDoc.CreateElement("SerialPort");
                retVal.AppendChild(serialPort);
                {
                    XmlElement key2 = xDoc.CreateElement("PortName");
                    key2.InnerText = PortSettings.PortName;
                    serialPort.AppendChild(key2);
                    key2 = xDoc.CreateElement("BaundRate");
                    // The baud-rate enum is written as its integer value, and parity and stop bits
                    // go through Print; reading uses the int cast and ParseParity/ParseStopBits.
                    key2.InnerText = ((int)PortSettings.BaudRate).ToString();
                    serialPort.AppendChild(key2);
                    key2 = xDoc.CreateElement("Parity");
                    key2.InnerText = PortSettings.Parity.Print();
                    serialPort.AppendChild(key2);
                    key2 = xDoc.CreateElement("StopBits");
                    key2.InnerText = PortSettings.StopBits.Print();
                    serialPort.AppendChild(key2);
                }
            }
            else
            {
                XmlElement connTcp = xDoc.CreateElement("ConnectorTcpClient");
                retVal.AppendChild(connTcp);
                
                XmlElement key2 = xDoc.CreateElement("EndPoint");
                // When no parsed EndPoint is set, the connector's string form EndPointStr is
                // written instead.
                key2.InnerText = ConnectorTcp.EndPoint?.ToString() ?? ConnectorTcp.EndPointStr;
                connTcp.AppendChild(key2);

                key2 = xDoc.CreateElement("IsModbusToTcp");
                key2.InnerText = ConnectorTcp.IsModbusToTcp.ToString();
                connTcp.AppendChild(key2);

                key2 = xDoc.CreateElement("TimeOutModbus");
                key2.InnerText = ConnectorTcp.TimeOutModbus.ToString();
                connTcp.AppendChild(key2);
            }

            return retVal;
        }

        /// <summary>
        /// Десериализация из xml файла
        /// </summary>
        /// <param name="xRoot">Узел соответствующий данному устройству</param>
        /// <returns></returns>
        public bool DeserializeFromXml(XmlNode xRoot)
        {
            // The second argument of each lookup is what the check below treats as absent: 0 for
            // Adr and empty strings for the schema name and config content.
            var name = xRoot.GetString("Name", "");
            var adr = xRoot.GetInt("Adr", 0);
            var port = xRoot.GetString("Port", "");
            var schemaName = xRoot.GetString("SchemaName", "");
            var configContent = xRoot.GetString("ConfigContent", "");
            var iscanconnect = xRoot.GetBool("IsCanConnect", false);

            // Entries whose text is not a valid int are skipped: <Model>abc</Model> adds nothing,
            // while <Model>12</Model> appends 12.
            var modelNodes = xRoot.SelectNodes("ModelCodes/Model");
            foreach (XmlNode modelNode in modelNodes)
            {
                int model = 0;
                if (int.TryParse(modelNode.InnerText, out model))
                {
                    _modelCodes.Add(model);
                }
            }

            modelNodes = xRoot.SelectNodes("ModificationCodes/Modification");
            foreach (XmlNode modelNode in modelNodes)
            {
                int model = 0;
                if (int.TryParse(modelNode.InnerText, out model))
                {
                    _modificationCodes.Add(model);
                }
            }

            // A descriptor without a nonzero address, a schema name or UI config content is
            // rejected before any scalar property is assigned.
            if (adr == 0 || schemaName.Length == 0 || configContent.Length == 0)
                return false;

            // The byte cast keeps the low 8 bits in an unchecked context, so an Adr of 300 in the
            // file would become 44.
            Adr = (byte)adr;
            Name = name;
            Port = port;
            SchemaName = schemaName;
            UiConfigContent = configContent;
            IsCanConnect = iscanconnect;

            // Reset first so that a TCP description read here does not keep serial settings from
            // an earlier call.
            PortSettings = null;
            var portSettings = xRoot.SelectSingleNode("SerialPort");
            // A missing or empty SerialPort element selects the TCP branch; the fallbacks below
            // apply only to individual child elements that are absent.
            if (portSettings?.FirstChild != null)
            {
                PortSettings = new ConnectorParamsSerialPort
                {
                    BaudRate = (ENBaudRate)portSettings.GetInt("BaundRate", 115200),
                    PortName = portSettings.GetString("PortName", "COM1"),
                    Parity = portSettings.GetString("Parity", "None").ParseParity(),
                    StopBits = portSettings.GetString("StopBits", "One").ParseStopBits(),
                };
            }
            else
            {
                var tcpNode = xRoot.SelectSingleNode("ConnectorTcpClient");
                var ipEP = tcpNode.GetString("EndPoint", "");
                var isModbusTcp = tcpNode.GetBool("IsModbusToTcp", true);
                var timeOutModbus = tcpNode.GetInt("TimeOutModbus", 100);
                // The EndPoint text, the Modbus-to-TCP flag (fallback true) and the timeout
                // (fallback 100) rebuild the connector from the fields SerializeToXml wrote.
                ConnectorTcp = new ConnectorTcpClient(ipEP, isModbusTcp)
                {
                    TimeOutModbus = timeOutModbus
                };
            }
            // True means the required fields were present and the properties now describe the
            // stored device.
            return true;
        }
    }
}
