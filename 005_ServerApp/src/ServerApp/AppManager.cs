/*
 * Wraps the shared Configurator Manager singleton so the settings form can reach it.
 */
using Configurator;

namespace ServerApp
{
    internal class AppManager
    {
        public Manager ServerManager { get; }
        public AppManager()
        {
            ServerManager = Manager.Instance;
        }
    }
}
