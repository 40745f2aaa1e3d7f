/*
 * Holds the process-wide Modbus connection and the HTTP command listener. The first read of
 * Instance builds a serial-port Modbus with default parameters and starts the listener. Command
 * handlers replace the connection through SetModbus, which disposes the previous one. CloseApp
 * only raises IsNeedClose for the host code to poll.
 */
using System;
using System.Collections.Generic;
using Configurator.Connections;
using Configurator.Connections.SerialPort;
using Configurator.ModBus;
using Configurator.Protocol;
using ConfiguratorTypes.Connections;

namespace Configurator
{
    public class Manager
    {
        public bool IsNeedClose { get; private set; }
        static Manager _instance;

        private readonly HttpCommandListener _commandListener;

        private Manager()
        {
            // Gives Modbus a value before any setConnectorParams command replaces it.
            Modbus = new NModbusSerialPort(new ConnectorSerialPort(new ConnectorParamsSerialPort()));
            _commandListener = new HttpCommandListener();
        }


        public static Manager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Manager();
                }

                return _instance;
            }
        }

        public Modbus<ushort> Modbus { get; private set; }

        public void ReInitHttp(string newUrl)
        {
            Settings.Instance.ServerUrl = newUrl;
            // Saved before ReInit because the rebuilt listener reads its prefix from
            // Settings.Instance.ServerUrl.
            Settings.Instance.SaveToXml();
            _commandListener.ReInit();
        }

        public void StopWork()
        {
            Modbus.Dispose();
            _commandListener.StopListen();
        }

        public void SetModbus(Modbus<ushort> modbus)
        {
            // The old connection is disposed before the new one takes its place.
            Modbus?.Dispose();
            Modbus = modbus;
        }

        public IReadOnlyDictionary<System.Net.IPAddress, DateTime> GetHttpClients()
        {
            return _commandListener.Clients;
        }

        public void CloseApp()
        {
            // Sets a flag only; nothing here stops the listener or the connection.
            IsNeedClose = true;
        }
    }
}
