/*
 * Wraps a System.IO.Ports.SerialPort, built from serial parameters, behind the Connector contract.
 * If creating the port fails, SerialPort is left null instead of throwing. Every member checks for
 * that, so a bad setting makes IsReady and Connect return false rather than raise an exception.
 * Errors from Open, IsOpen and Close are logged and then turned into false or ignored.
 */
using System;
using System.IO.Ports;
using ConfiguratorTypes.Connections;
using NLog;

namespace Configurator.Connections.SerialPort
{
    public class ConnectorSerialPort : Connector
    {
        public ConnectorSerialPort(ConnectorParamsSerialPort connectParams) : base(connectParams)
        {
            // The SerialPort constructor can reject arguments such as a non-positive baud rate.
            // The exception is logged, and the connector stays unusable but harmless.
            try
            {
                SerialPort = new System.IO.Ports.SerialPort(connectParams.PortName, (int) connectParams.BaudRate,
                    connectParams.Parity, connectParams.DataBits, connectParams.StopBits)
                {
                    ReadTimeout = connectParams.ReadTimeout,
                    WriteTimeout = connectParams.WriteTimeout,
                    RtsEnable = connectParams.RtsEnable,
                    DtrEnable = connectParams.DtrEnable,
                    Handshake = connectParams.handshake
                };
            }
            catch(Exception e)
            {
                SerialPort = null;
                LogManager.GetCurrentClassLogger().Error("Serial port creation error: " + e.Message);
            }



        }

        /// <summary>
        /// Exposed so the Modbus layer can change the timeouts and wrap the open port in an
        /// adapter.
        /// </summary>
        public System.IO.Ports.SerialPort SerialPort { get; }

        public override bool Connect()
        {
            if (SerialPort == null)
            {
                return false;
            }

            try
            {
                // Fails when the port is missing or already held by another handle, and the caller
                // only sees false.
                SerialPort.Open();
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Serial port opening error: " + e.Message);
                return false;
            }

            return true;
        }

        public override bool IsConnected()
        {
            if (SerialPort == null)
            {
                return false;
            }

            var ret = false;
            try
            {
                ret = SerialPort.IsOpen;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Serial port isConnected error: " + e.Message);
                ret = false;
                
            }

            return ret;
        }

        public override void Disconnect()
        {
            if (SerialPort == null)
            {
                return;
            }

            try
            {
                SerialPort.Close();
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Serial port closing error: " + e.Message);
            }
        }

        /// <summary>
        /// Only disposes the port. Callers such as the serial scan call Disconnect before this.
        /// </summary>
        public override void Dispose()
        {
            if (SerialPort == null)
            {
                return;
            }

            SerialPort.Dispose();
        }

        public override bool IsReady()
        {
            return SerialPort != null;
        }
    }
}
