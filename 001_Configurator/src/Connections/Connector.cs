using System;
using ConfiguratorTypes.Connections;


namespace Configurator.Connections
{
    /// <summary>
    /// Абстрактный класс для подключения к COM порту и к TCP подключениям
    /// </summary>
    public abstract class Connector : IDisposable
    {
        /// <summary>
        /// Проверка готовности порта к подключению
        /// </summary>
        /// <returns>true - готов, false - не готов</returns>
        public abstract bool IsReady();

        /// <summary>
        /// Открытие порта
        /// </summary>
        /// <returns>true - успешно открылся, false - не открылся</returns>
        public abstract bool Connect();

        /// <summary>
        /// Закрытие порта
        /// </summary>
        public abstract void Disconnect();

        /// <summary>
        /// Проверка на то, что порт открыт и ему можно посылать данные
        /// </summary>
        public abstract bool IsConnected();

        /// <summary>
        /// The incoming parameters are rewrapped in the type that matches the connection kind, so
        /// Parameters holds serial or TCP settings as needed. OverTcp shares the TCP parameter type.
        /// </summary>
        protected Connector(ConnectorParams parameters)
        {
            // A null argument throws here, and that includes the parameterless ConnectorTcp
            // constructor.
            Type = parameters.GetConnectionType();

            switch (Type)
            { 
                case (ENConnectorType.SerialPort) :
                    Parameters = new ConnectorParamsSerialPort(parameters);
                    break;

                case (ENConnectorType.OverTcp):
                case (ENConnectorType.TCP):
                    Parameters = new ConnectorTcpClient(parameters);
                    break;
                default:
                    Parameters = parameters;
                    break;
            }
            
        
        }

        public ENConnectorType Type { get; } 
        public ConnectorParams Parameters { get; }


        public abstract void Dispose();

        /// <summary>
        /// Connectors are equal only when both their kind and their parameters match. The argument
        /// must not be null.
        /// </summary>
        public virtual bool IsEqual(Connector connector)
        {
            if (Type != connector.Type)
            {
                return false;
            }

            return Parameters.IsEqual(connector.Parameters);
        }
    }
}
