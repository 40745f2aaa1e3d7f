using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Tools;

namespace ConfiguratorTypes.Protocol
{
    ///<summary> Общие команды </summary>
    public static class Commands
    {
        ///<summary> Инициализирует команду (коннектор порта) </summary>
        public static Command CreateCommand(string name, ENConnectorType connType)
        {
            // Arguments starts as an empty dictionary from the Command initializer.
            return new Command() { Name = name, ConnectorType = connType };
        }
    }
}
