using System;
using System.Net;
using System.Xml.Serialization;
using ConfiguratorTypes.Connections;

namespace Configurator.Connections.Tcp
{
    /// <summary>
    /// Класс для подключения к TCP/UDP подключениям
    /// </summary>
    [Serializable]
    public class ConnectorTcp : Connector
    {
        /// <summary>
        /// Passing null to the base constructor throws when it calls GetConnectionType, so this
        /// constructor cannot complete.
        /// </summary>
        public ConnectorTcp() : base(null)
        {
        }


      public ConnectorTcp(ConnectorTcpClient parameters) : base(parameters)
        {
            EndPoint = parameters.EndPoint;
            EndPointStr = parameters.EndPointStr;
            IsModbusToTcp = parameters.IsModbusToTcp;

            // Default read timeout is 250 ms. Callers may overwrite it after construction.
            ReadTimeout = 250;
        }

       /// <summary>
       /// Ip-адрес и порт
       /// </summary>
        [XmlIgnore]
        public IPEndPoint EndPoint { get; }
        
        public String EndPointStr { get; }

        /// <summary>
        /// ModBus over TCP
        /// </summary>
        public bool IsModbusToTcp { get; }
        
        /// <summary>
        /// Таймаут при чтении данных
        /// </summary>
        public int? ReadTimeout { get; set; }

        /// <summary>
        /// Открываем порт
        /// </summary>
        public override bool Connect()
        {
            return true;
        }

        /// <summary>
        /// Закрываем порт
        /// </summary>
        public override void Disconnect()
        {

        }



        public override void Dispose()
        {

        }

        public override bool IsConnected()
        {
            return true;
        }

        public override bool IsReady()
        {
            return true;
        }
    }
}
