using System;
using System.IO.Ports;
using ConfiguratorTypes;
using ConfiguratorTypes.Connections;
using Configurator.ModBus;


namespace Configurator.Connections.SerialPort
{
    /// <summary>
    /// Brute-force scan of serial settings for answering devices. A single static stop flag is
    /// shared by all scans; it is volatile, as Stop is called from another request's thread.
    /// </summary>
    public static class ConnectorFinderSerialPort
    {
        private static volatile bool _isNeedStop = false;

        /// <summary>
        /// метод для поиска доступных для подключения устройств, подключенных к COM порту с указанными параметрами
        /// </summary>
        /// <param name="devAdrBegin">начальное проверяемое устройство</param>
        /// <param name="devAdrEnd">конечное проверяемое устройство</param>
        /// <param name="comBegin">начало комов</param>
        /// <param name="comEnd">конец комов</param>
        /// <param name="baudRateBegin"> начало скоростей обмена</param>
        /// <param name="baudRateEnd">Конец скоростей обмена</param>
        /// <param name="parity">Тип проверки: 0-нет,1-проверка на четность.2-проверка на нечетность и 3-проверка последнего бита в слове на 1</param>
        /// <param name="stopBit">Количество битов: 0-0Бит, 1-1Бит, 2-1,5Бит,3-2Бит</param>
        public static XmlSerializableDictionary<int,ConnectorParamsSerialPort> FindCorrectConnector<TModbus,TData>(Byte devAdrBegin,Byte devAdrEnd, Int16 comBegin,Int16 comEnd, Int32 baudRateBegin, Int32 baudRateEnd,Int16 parity,Int16 stopBit)
            where TModbus:Modbus<TData>, new()
            where TData:struct
        {
            // Стоп, пришедший после конца прошлого поиска, к этому поиску не относится
            _isNeedStop = false;
            var ret = new XmlSerializableDictionary<int, ConnectorParamsSerialPort>();
            var connector = new ConnectorParamsSerialPort();
            foreach (string s in System.IO.Ports.SerialPort.GetPortNames())
            {
                // Port names with no number after removing the COM prefix parse to 0. Such ports
                // are never filtered out by the range.
                var port = 0;
                Int32.TryParse(s.Replace("COM", ""), out port);
                if ((comEnd >= comBegin && comBegin > 0 && port > 0 && (port < comBegin || port > comEnd)) )
                {
                    continue;
                }

                connector.PortName = s;

                var stopBits = (StopBits[])Enum.GetValues(typeof(StopBits));
                for (int i = 0; i < stopBits.Length; i++)
                {
                    var stopbit = stopBits[i];
                    // A stopBit or parity value of -1 means try all values. Otherwise it indexes
                    // into the enum's values, so a value past the last index throws.
                    if (stopBit > -1 && (stopBits[stopBit] != stopbit))
                    {
                        continue;
                    }

                    connector.StopBits = stopbit;

                    var parities = (Parity[]) Enum.GetValues(typeof(Parity));
                    for (int j = 0; j < parities.Length; j++)
                    {
                        var par = parities[j];
                        if (parity > -1 && (parities[parity] != par))
                        {
                            continue;
                        }

                        connector.Parity = par;

                        

                        var baudRates = (ENBaudRate[]) Enum.GetValues(typeof(ENBaudRate));
                        // Line speeds are tried from the last enum value down. BS_NONE is skipped
                        // because it is not a real speed.
                        for (int k = baudRates.Length - 1; k >= 0; k--)
                        {
                            var baudrate = baudRates[k];
                            if (baudrate == ENBaudRate.BS_NONE)
                            {
                                continue;
                            }

                            // A range is applied only when begin is positive and not greater than
                            // end; otherwise every speed is tried. For example, 9600 to 19200
                            // keeps only speeds in that span.
                            if ((baudRateEnd >= baudRateBegin && baudRateBegin > 0 && ((int)baudrate < baudRateBegin || (int)baudrate > baudRateEnd)))
                            {
                                continue;
                            }

                            connector.BaudRate = baudrate;

                            var conn = new ConnectorSerialPort(connector);
                            // Requires a Modbus type with a public constructor that takes a
                            // Connector; the new() constraint alone does not guarantee one.
                            var mb = (TModbus)Activator.CreateInstance(typeof(TModbus), conn);
                            
                            
                            // The counter is an int, so an end address of 255 ends the loop.
                            for (int devAdr = devAdrBegin; devAdr <= devAdrEnd; devAdr++)
                            {
                                if (mb.Connect((byte)devAdr, 50, 50))
                                {
                                    mb.Disconnect();
                                    // The key packs address and port number together. Address 5 on
                                    // COM3 gives 3005, so results stay unique as long as addresses
                                    // are below 1000.
                                    int key = devAdr + port * 1000;
                                    if (!ret.ContainsKey(key))
                                    {
                                        // A copy of the parameters is stored, because the shared
                                        // connector object keeps changing as the scan moves on.
                                        ret.Add(key,new ConnectorParamsSerialPort(conn.Parameters as ConnectorParamsSerialPort));
                                    }
                                    
                                }

                                // The stop flag is checked after each address; it is cleared when
                                // a scan starts, so a stop sent while no scan runs is dropped.
                                if (_isNeedStop)
                                {
                                    _isNeedStop = false;
                                    conn.Disconnect();
                                    conn.Dispose();
                                    return ret;
                                }

                                conn.Disconnect();
                            }
                            conn.Dispose();
                        }
                    }
                }
            }

            return ret;
        }

        public static void Stop()
        {
            _isNeedStop = true;
        }
    }
}
