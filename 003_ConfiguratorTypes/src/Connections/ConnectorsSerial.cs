/*
 * Defines the supported baud rates and the serial-port connection settings. Defaults are 115200
 * baud, 8 data bits, one stop bit, no parity, no handshake, both timeouts at 100, and RTS and DTR
 * off. The copy constructor takes every setting from a serial-port source and keeps the defaults
 * for any other kind. IsEqual checks the connector type, then port name, baud rate, data bits,
 * parity, stop bits and both timeouts. RTS, DTR and handshake are not compared.
 */
using System.IO.Ports;
using System.Xml.Serialization;

namespace ConfiguratorTypes.Connections
{
    /// <summary>
    /// Each member's value equals its rate, so casting BS_9600 to int gives 9600; BS_NONE is 0.
    /// </summary>
    public enum ENBaudRate
    {
        BS_NONE = 0,
        BS_1200 = 1200,
        BS_2400 = 2400,
        BS_4800 = 4800,
        BS_9600 = 9600,
        BS_19200 = 19200,
        BS_28800 = 28800,
        BS_38400 = 38400,
        BS_57600 = 57600,
        BS_76800 = 76800,
        BS_115200 = 115200
    }

    [System.Serializable]
    public class ConnectorParamsSerialPort : ConnectorParams
    {
        public string PortName { get; set; } = "";

        public ENBaudRate BaudRate { get; set; } = ENBaudRate.BS_115200;

        public StopBits StopBits { get; set; } = StopBits.One;

        public int DataBits { get; set; } = 8;

        public int ReadTimeout { get; set; } = 100;
        public int WriteTimeout { get; set; } = 100;

        public ConnectorParamsSerialPort()
        {
        }

        /// <summary>
        /// A source of another connector type leaves every property at its default instead of
        /// throwing, unlike the TCP copy constructor.
        /// </summary>
        public ConnectorParamsSerialPort(ConnectorParams newParams) : base(newParams)
        {
            if (newParams is ConnectorParamsSerialPort ps)
            {
                PortName = ps.PortName;
                BaudRate = ps.BaudRate;
                Parity = ps.Parity;
                StopBits = ps.StopBits;
                DataBits = ps.DataBits;
                ReadTimeout = ps.ReadTimeout;
                WriteTimeout = ps.WriteTimeout;
                RtsEnable = ps.RtsEnable;
                DtrEnable = ps.DtrEnable;
                handshake = ps.handshake;
            }
        }


        public Parity Parity { get; set; } = Parity.None;

        public Handshake handshake { get; set; } = Handshake.None;

        public bool RtsEnable { get; set; } = false;
        public bool DtrEnable { get; set; } = false;


        public override ENConnectorType GetConnectionType()
        {
            return ENConnectorType.SerialPort;
        }

        /// <summary>
        /// The type check guards the cast below; a null argument throws NullReferenceException at
        /// the first call.
        /// </summary>
        public override bool IsEqual(ConnectorParams connectorParams)
        {
            if (GetConnectionType() != connectorParams.GetConnectionType())
            {
                return false;
            }

            // Reaching here means the other side reported SerialPort, which the cast requires to
            // be this class.
            ConnectorParamsSerialPort portParams = (ConnectorParamsSerialPort) connectorParams;

            if (PortName != portParams.PortName)
            {
                return false;
            }

            if (BaudRate != portParams.BaudRate)
            {
                return false;
            }

            if (DataBits != portParams.DataBits)
            {
                return false;
            }

            if (Parity != portParams.Parity)
            {
                return false;
            }

            if (StopBits != portParams.StopBits)
            {
                return false;
            }

            if (ReadTimeout != portParams.ReadTimeout)
            {
                return false;
            }

            if (WriteTimeout != portParams.WriteTimeout)
            {
                return false;
            }


            // RtsEnable, DtrEnable and handshake are not checked, so settings differing only there
            // count as equal.
            return true;
        }


    }
}
