/*
 * Keeps the application's persistent settings in a single, lazily created instance backed by
 * settings.xml in the current working directory. The first Instance access runs the private
 * constructor. That constructor sets the TCP search and last-COM defaults and then overlays
 * whatever LoadFromXml finds in the file. SaveToFile writes the element names that LoadFromXml
 * reads, so both must change together. ServerIp derives a host from ServerUrl on every read.
 */
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Tools;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Xml;
using WinConfiguratorWPF.Views.Windows;

namespace WinConfiguratorWPF
{
    class Settings
    {
        /// <summary>
        /// Relative path, resolved against the process's current directory for both reading and
        /// writing.
        /// </summary>
        private const string XML_FILE_NAME = "settings.xml";

        private static Settings _instance;

        /// <summary>
        /// Url сервера кеширования схем устройств
        /// </summary>
        public string ServerUrl { get; set; } = @"http://localhost:8084/";
        /// <summary>
        /// Принятие соглашения об использовании
        /// </summary>
        public bool IsTermsOfUseAccepted { get; set; } = false;
        /// <summary>
        /// Параметры, необходимые для поиска устройств для Tcp
        /// </summary>
        public DevFindFilter FindSettings { get; set; }

        /// <summary>
        /// Параметры, необходимые для поиска устройств для последовательного порта
        /// </summary>
        public DevFindFilter FindSettingsCom { get; set; }

        /// <summary>
        /// Настрйоки соединения с serial port
        /// </summary>
        public Dictionary<string, ConnectorParamsSerialPort> SerialParams { get; } =
            new Dictionary<string, ConnectorParamsSerialPort>();

        /// <summary>
        /// Настрйоки соединения с serial port
        /// </summary>
        public ComSettings LastSettingsCom { get; set; }

        /// <summary>
        /// Серийники устройств
        /// </summary>
        public List<DeviceSerial> DeviceSerials { get; } = new List<DeviceSerial>();

        /// <summary>
        /// Отображать или нет столбец с комментариями
        /// </summary>
        public bool IsNeedShowDefColumn { get; set; } = true;

        /// <summary>
        /// Отображать или нет блок с информацией о состоянии устройства
        /// </summary>
        public bool IsNeedShowInfoBlock { get; set; } = true;

        /// <summary>
        /// Отображать или нет блок с изображением устройства
        /// </summary>
        public bool IsNeedShowDeviceImage { get; set; } = true;

        private Settings()
        {
            // These objects must exist before LoadFromXml runs, because loading assigns into their
            // properties instead of replacing them.
            FindSettings = new DevFindFilter
            {
                IpAdr = "192.168.0.1",
                IpPort = 502,
                ConnectorType = (ENConnectorType)2,
                TimeOut = "100",
                ModbusArdFirst = 1,
                ModbusArdLast = 247
            };

            LastSettingsCom = new ComSettings
            {
                Baud = 19200,
                ComName = "COM1",
                ModbusArd = 1,
                Parity = 0,
                StopBit = 1,                
            };
            // When settings.xml cannot be read or parsed, these defaults stay; SaveToFile writes
            // a new file later.
            LoadFromXml();
        }

        /// <summary>
        /// Ip адрес сервера
        /// </summary>
        public string ServerIp
        {
            get
            {
                string ip = ServerUrl;
                try
                {
                    ip = ip.Substring(ip.IndexOf(':') + 3, ip.LastIndexOf(':') - ip.IndexOf(':') - 3);
                    // Any host other than localhost must parse as an IP address; a name such as
                    // example.org makes Parse throw.
                    if (ip != "localhost")
                        IPAddress.Parse(ip);
                }
                catch
                {
                    // Both failures end here: for a URL without a port, IndexOf equals
                    // LastIndexOf, the length becomes -3 and Substring throws, so the result is an
                    // empty string.
                    ip = "";
                }
                return ip;
            }
        }

        public static Settings Instance
        {
            get
            {
                // The first access builds the instance, which also reads settings.xml; later calls
                // return that same object.
                if (_instance == null) _instance = new Settings();
                return _instance;
            }
        }

        private void LoadFromXml()
        {
            XmlDocument xDoc = new XmlDocument();
            try
            {
                // A missing, unreadable or malformed file drops into the catch and leaves the
                // constructor defaults in place.
                string xmlContent = File.ReadAllText(XML_FILE_NAME);
                xDoc.LoadXml(xmlContent);
            }
            catch
            {
                xDoc = null;
            }
            if (xDoc == null) return;

            XmlElement xRoot = xDoc.DocumentElement;
            
            // Each lookup passes the same value as the matching initializer or constructor
            // default, so a file without an element yields the same value as having no file.
            ServerUrl = xRoot.GetString("ServerURL", @"http://localhost:8084/");
            IsTermsOfUseAccepted = xRoot.GetBool("IsTermsOfUseAccepted", false);
            // XML names are case-sensitive, and these lowercase ones match what SaveToFile writes.
            IsNeedShowDefColumn = xRoot.GetBool("isNeedShowDefColumn", true);
            IsNeedShowInfoBlock = xRoot.GetBool("isNeedShowInfoBlock", true);
            IsNeedShowDeviceImage = xRoot.GetBool("isNeedShowDeviceImage", true);
            DeviceSerials.Clear();

            var nodeList = xRoot.SelectNodes("Connection/SerialPort");
            if (nodeList != null)
            {
                foreach (XmlNode node in nodeList)
                {
                    ConnectorParamsSerialPort conn = new ConnectorParamsSerialPort();
                    // The stored integer is cast straight to the baud-rate enum, the reverse of
                    // the int written by SaveToFile.
                    conn.BaudRate = (ENBaudRate) node.GetInt("BaundRate", 115200);

                    conn.PortName = node.GetString("PortName", "COM1");

                    string parityStr = node.GetString("Parity", "None");
                    conn.Parity = parityStr.ParseParity();

                    string stopBitsStr = node.GetString("StopBits", "One");
                    conn.StopBits = stopBitsStr.ParseStopBits();
                    // Port names key the dictionary; when the file lists the same port twice, the
                    // first entry is kept and later ones are ignored.
                    if (!SerialParams.ContainsKey(conn.PortName)) SerialParams.Add(conn.PortName, conn);
                }
            }

            nodeList = xRoot.SelectNodes("Connection/Tcp");
            if (nodeList != null)
            {
                // Every Tcp element overwrites the same FindSettings fields, so when there are
                // several, the last one wins.
                foreach (XmlNode node in nodeList)
                {
                    FindSettings.IpAdr = node.GetString("ip", "192.168.0.1");
                    FindSettings.IpPort = node.GetInt("port", 502);
                    FindSettings.ConnectorType = (ENConnectorType) node.GetInt("type", 2);
                    FindSettings.TimeOut = node.GetString("timeout", "100");
                    FindSettings.ModbusArdFirst = (byte) node.GetInt("firstAdr", 1);
                    FindSettings.ModbusArdLast = (byte) node.GetInt("lastAdr", 247);
                }
            }

            nodeList = xRoot.SelectNodes("Connection/LastCom");
            if (nodeList != null)
            {
                // As with Tcp, each LastCom element overwrites LastSettingsCom, and the last one
                // in the file wins.
                foreach (XmlNode node in nodeList)
                {
                    LastSettingsCom.Baud = node.GetInt("baund", 19200);
                    LastSettingsCom.ComName = node.GetString("comName", "COM1");
                    LastSettingsCom.ModbusArd = (byte) node.GetInt("modbusArd", 1);
                    LastSettingsCom.Parity = (short) node.GetInt("parity", 0);
                    LastSettingsCom.StopBit = (short) node.GetInt("stopbit", 1);
                }
            }
        }


        /// <summary>
        /// Сохранение настроек в xml файл
        /// </summary>
        public void SaveToFile()
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.CreateXmlDeclaration("1.0", "utf-8", "yes");

            XmlElement xRoot = xDoc.CreateElement("Root");
            xDoc.AppendChild(xRoot);

            XmlElement key = xDoc.CreateElement("ServerURL");
            key.InnerText = ServerUrl;
            xRoot.AppendChild(key);

            key = xDoc.CreateElement("IsTermsOfUseAccepted");
            key.InnerText = IsTermsOfUseAccepted.ToString();
            xRoot.AppendChild(key);

            key = xDoc.CreateElement("isNeedShowDefColumn");
            key.InnerText = IsNeedShowDefColumn.ToString();
            xRoot.AppendChild(key);

            key = xDoc.CreateElement("isNeedShowInfoBlock");
            key.InnerText = IsNeedShowInfoBlock.ToString();
            xRoot.AppendChild(key);

            key = xDoc.CreateElement("isNeedShowDeviceImage");
            key.InnerText = IsNeedShowDeviceImage.ToString();
            xRoot.AppendChild(key);

            XmlElement conn = xDoc.CreateElement("Connection");
            xRoot.AppendChild(conn);
            // Writes one SerialPort element per dictionary entry, in the layout LoadFromXml reads
            // under Connection/SerialPort.
            foreach (var item in SerialParams)
            {                
                XmlElement serialPort = xDoc.CreateElement("SerialPort");
                conn.AppendChild(serialPort);
                {
                    XmlElement key2 = xDoc.CreateElement("PortName");
                    key2.InnerText = item.Value.PortName;
                    serialPort.AppendChild(key2);
                    key2 = xDoc.CreateElement("BaundRate");
                    key2.InnerText = ((int)item.Value.BaudRate).ToString();
                    serialPort.AppendChild(key2);
                    key2 = xDoc.CreateElement("Parity");
                    key2.InnerText = item.Value.Parity.Print();
                    serialPort.AppendChild(key2);
                    key2 = xDoc.CreateElement("StopBits");
                    key2.InnerText = item.Value.StopBits.Print();
                    serialPort.AppendChild(key2);
                }
            }

            // A single Tcp element is built from FindSettings.
            XmlElement tcp = xDoc.CreateElement("Tcp");
            conn.AppendChild(tcp);
            {
                XmlElement key2 = xDoc.CreateElement("ip");
                key2.InnerText = FindSettings.IpAdr;
                tcp.AppendChild(key2);

                key2 = xDoc.CreateElement("port");
                key2.InnerText = FindSettings.IpPort.ToString();
                tcp.AppendChild(key2);

                key2 = xDoc.CreateElement("type");
                // ConnectorType is stored as its integer value and cast back on load.
                key2.InnerText = ((int)FindSettings.ConnectorType).ToString();
                tcp.AppendChild(key2);

                key2 = xDoc.CreateElement("timeout");
                key2.InnerText = FindSettings.TimeOut;
                tcp.AppendChild(key2);

                key2 = xDoc.CreateElement("firstAdr");
                key2.InnerText = FindSettings.ModbusArdFirst.ToString();
                tcp.AppendChild(key2);

                key2 = xDoc.CreateElement("lastAdr");
                key2.InnerText = FindSettings.ModbusArdLast.ToString();
                tcp.AppendChild(key2);
            }

            // LastCom mirrors LastSettingsCom field by field, under the lowercase names
            // LoadFromXml expects.
            XmlElement lastCom = xDoc.CreateElement("LastCom");
            conn.AppendChild(lastCom);
            {
                XmlElement key2 = xDoc.CreateElement("baund");
                key2.InnerText = LastSettingsCom.Baud.ToString();
                lastCom.AppendChild(key2);

                key2 = xDoc.CreateElement("comName");
                key2.InnerText = LastSettingsCom.ComName;
                lastCom.AppendChild(key2);

                key2 = xDoc.CreateElement("modbusArd");
                key2.InnerText = LastSettingsCom.ModbusArd.ToString();
                lastCom.AppendChild(key2);

                key2 = xDoc.CreateElement("parity");
                key2.InnerText = LastSettingsCom.Parity.ToString();
                lastCom.AppendChild(key2);

                key2 = xDoc.CreateElement("stopbit");
                key2.InnerText = LastSettingsCom.StopBit.ToString();
                lastCom.AppendChild(key2);
            }

            // Serials is appended with no children.
            XmlElement serials = xDoc.CreateElement("Serials");
            xRoot.AppendChild(serials);
            try
            {
                // Overwrites settings.xml in the current directory; any write failure, such as a
                // read-only folder, is reported in a message box instead of propagating.
                xDoc.Save(XML_FILE_NAME);
            }
            catch
            {
                MessageBox.Show("Не удается записать файл с настройками: settings.xml");
            }
        }
    }
}
