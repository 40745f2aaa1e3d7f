using ConfiguratorTypes.Connections;

namespace ConfiguratorTypes.Protocol
{
    ///<summary> Команда-запрос к серверу (к модулю) </summary>
    [System.Serializable]
    public class Command
    {
        ///<summary> Имя команды </summary>
        public string Name { get; set; } = "";

        /// <summary> Аргументы команды </summary>
        public XmlSerializableDictionary<string, string> Arguments { get; set; } = new XmlSerializableDictionary<string, string>();

        /// <summary> Тип подключения </summary>
        public ENConnectorType ConnectorType { get; set; } = ENConnectorType.SerialPort;
    }

    /// <summary> Ошибка выполнения команды </summary>
    [System.Serializable]
    public class CommandError
    {
        /// <summary> Код ошибки </summary>
        public int Code { get; set; }

        /// <summary> Сообщение из ошибки </summary>
        public string Message { get; set; } = "";
    }

    /// <summary> Результат выполнения команды </summary>
    [System.Serializable]
    public class CommandResult
    {
        /// <summary> Результат выполнения команды (успешно или нет) </summary>
        public bool IsSuccess { get; set; } = false;

        /// <summary> Детали ошибки </summary>
        public CommandError CommandError { get; set; } = new CommandError();

        /// <summary> Аргументы команды </summary>
        public XmlSerializableDictionary<string, string> Arguments { get; set; } = new XmlSerializableDictionary<string, string>();
    }

}
