/*
 * Application settings as a lazily created singleton: the server URL and three register numbers.
 * They are read from settings.xml in the working directory on first access. Built-in defaults
 * apply when the file is absent or an element is missing. SaveToXml writes all four values back
 * under a Root element, using the element names the constructor reads.
 */
using System;
using System.IO;
using System.Xml;
using ConfiguratorTypes.Tools;

namespace Configurator
{
    public class Settings
    {
        static Settings _instance;
        const string XML_FILE_NAME = "settings.xml";

        /// <summary>
        /// Used when there is no settings file. ReInitHttp and the listener fallback also assign
        /// it.
        /// </summary>
        public string ServerUrl { get; set; } = "http://localhost:8084/";

        public ushort ModelRegister { get; private set; } = 0xff69;
        public ushort ModificationRegister { get; private set; } = 0xFF68;
        public ushort AltConnectRegister { get; private set; } = 1;
        private Settings()
        {
            // With no file, the property initializers stay in effect.
            if(!File.Exists(XML_FILE_NAME)) return;
            
            string xmlStr = File.ReadAllText(XML_FILE_NAME);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlStr);
            XmlElement root = xmlDoc.DocumentElement;
            ServerUrl = root.GetString("serverURL", "http://localhost:8084/");
            // The int is cast to ushort, so in the default unchecked context a stored 65536 would
            // become 0.
            ModelRegister = (ushort)root.GetInt("ModelRegister", 0xff69);
            ModificationRegister = (ushort)root.GetInt("ModificationRegister", 0xFF68);
            AltConnectRegister = (ushort)root.GetInt("altConnectRegister", 1);
        }

        public static Settings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Settings();
                }

                return _instance;
            }
        }

        public void SaveToXml()
        {
            string fileName = XML_FILE_NAME;
            if (fileName.Length == 0)
            {
                // XML_FILE_NAME is a non-empty constant, so this throw is not reached.
                throw new Exception("Имя файла проекта не задано");
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.CreateXmlDeclaration("1.0", "utf-8", "yes");
            //Создадим корневой элемент
            var xRoot = xDoc.CreateElement("Root");
            xDoc.AppendChild(xRoot);

            //Создадим подчиненный корневому элемент
            var el = xDoc.CreateElement("serverURL");
            el.InnerText = ServerUrl;
            xRoot.AppendChild(el);
            
            //Создадим подчиненный корневому элемент
            el = xDoc.CreateElement("ModelRegister");
            el.InnerText = ModelRegister.ToString();
            xRoot.AppendChild(el);
            
            //Создадим подчиненный корневому элемент
            el = xDoc.CreateElement("ModificationRegister");
            el.InnerText = ModificationRegister.ToString();
            xRoot.AppendChild(el);
            
            //Создадим подчиненный корневому элемент
            el = xDoc.CreateElement("altConnectRegister");
            el.InnerText = AltConnectRegister.ToString();
            xRoot.AppendChild(el);

            // Overwrites the file with the register values written as decimal text.
            xDoc.Save(fileName);
        }

       
    }
}
