/*
 * Drives a Modbus RTU master from the NModbus library over the port of a ConnectorSerialPort.
 * Connect opens the port, applies the given timeouts, wraps the port in a SerialPortAdapter to
 * create the master, and then probes the device address. All read and write methods use that
 * master and fail softly without it. Errors are logged and turned into a CommandResult: reads
 * carry null data, and most writes carry a single false flag. Disconnect and Dispose drop the
 * master, so the next Connect builds a new one.
 */
using System;
using System.IO.Ports;
using Configurator.Connections;
using Configurator.Connections.SerialPort;
using Modbus.Device;
using Modbus.Serial;

namespace Configurator.ModBus
{
    public class NModbusSerialPort : Modbus<ushort>
    {
        /// <summary>
        /// Null until Connect opens the port successfully, and reset to null by Disconnect and
        /// Dispose. Every operation checks it first.
        /// </summary>
        private ModbusSerialMaster _modbusMaster;

        public NModbusSerialPort(Connector connector) : base(connector)
        {
            _modbusMaster = null;
        }

        /// <summary>
        /// Leaves Connector unset, so Connect returns false at its first check. It satisfies the
        /// new() constraint used by the serial port scan.
        /// </summary>
        public NModbusSerialPort()
        {
            _modbusMaster = null;
        }

        private bool TestConnection(Byte devAdr)
        {
            // Address 0, the Modbus broadcast address, gets no reply, so it is not probed and
            // counts as success.
            if (devAdr > 0)
            {
                // Any valid reply to a one-register read of holding register 1 proves the device
                // answers at devAdr. The value itself is ignored.
                var result = ReadHoldingRegisters(devAdr, 1, 1);
                if (!result.IsValid)
                {
                    // A second read, of an alternative register from Settings, is tried only when
                    // that register is not 1. For example, AltConnectRegister 100 makes the probe
                    // read register 1, then register 100 if that fails.
                    if (Settings.Instance.AltConnectRegister != 1)
                    {
                        result = ReadHoldingRegisters(devAdr, (UInt16)Settings.Instance.AltConnectRegister, 1);
                    }

                    if (!result.IsValid)
                    {
                        return false;
                    }
                }
            }
            return true;
        }


        public override bool Connect(byte devAdr, int readTimeout, int writeTimeout)
        {
            if (Connector == null)
            {
                return false;
            }

            // A master whose port has since been closed is discarded, so a fresh one is created
            // after reopening.
            if (_modbusMaster != null && !Connector.IsConnected())
            {
                Disconnect();
            }

            // With the port already open, the existing master is reused and only the device
            // address is probed.
            if (Connector.IsConnected())
            {
                return TestConnection(devAdr);
            }

            if (Connector.Connect())
            {
                // Requires a ConnectorSerialPort. For any other connector the as-cast yields null.
                var port = (Connector as ConnectorSerialPort).SerialPort;
                // These timeouts replace the ones from the connector parameters. For example, the
                // serial scan passes 50 ms each.
                port.ReadTimeout = readTimeout;
                port.WriteTimeout = writeTimeout;
                var adapter = new SerialPortAdapter(port);
                _modbusMaster = ModbusSerialMaster.CreateRtu(adapter);
                return TestConnection(devAdr); //after every connect test devAdr
            }

            // Reached only when opening failed. Any earlier master was already dropped above, so
            // this returns false.
            return _modbusMaster != null;
        }

        public override void Disconnect()
        {
            if (_modbusMaster != null)
            {
                _modbusMaster.Dispose();
            }
            _modbusMaster = null;
            // Only the port is closed. The connector stays usable, so a later Connect can reopen
            // it.
            Connector?.Disconnect();
        }

        /// <summary>
        /// Unlike Disconnect, this also disposes the connector, and with it the serial port.
        /// </summary>
        public override void Dispose()
        {
            if (_modbusMaster != null)
            {
                _modbusMaster.Dispose();
            }
            _modbusMaster = null;

            Connector?.Disconnect();
            Connector?.Dispose();
        }

        public override CommandResult<ushort> ReadHoldingRegisters(byte devAdr, ushort startAdr, ushort count)
        {
            ushort[] readRegs = null;
            if (_modbusMaster == null)
            {
                return new CommandResult<ushort>(readRegs);
            }

            // Reads are capped at 120 items and a larger count is cut silently, so a request for
            // 200 registers returns 120 values.
            if (count > 120)
            {
                count = 120;
            }

            try
            {

                readRegs = _modbusMaster.ReadHoldingRegisters(devAdr, startAdr, count);
            }
            catch (Exception e)
            {
                // Reader errors, such as a timeout, end up here. The message is logged and the
                // data stays null.
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                readRegs = null;
                
            }

            return new CommandResult<ushort>(readRegs);
        }

        public override CommandResult<bool> ReadCoils(byte devAdr, ushort startAdr, ushort count)
        {
            bool[] readRegs = null;
            if (_modbusMaster == null)
            {
                return new CommandResult<bool>(readRegs);
            }

            // Coils use the same 120 cap as registers.
            if (count > 120)
            {
                count = 120;
            }

            try
            {
                readRegs = _modbusMaster.ReadCoils(devAdr, startAdr, count);
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                readRegs = null;
            }

            return new CommandResult<bool>(readRegs);
        }

        public override CommandResult<ushort> ReadInputRegisters(byte devAdr, ushort startAdr, ushort count)
        {
            ushort[] readRegs = null;
            if (_modbusMaster == null)
            {
                return new CommandResult<ushort>(readRegs);
            }

            if (count > 120)
            {
                count = 120;
            }

            try
            {
                readRegs = _modbusMaster.ReadInputRegisters(devAdr, startAdr, count);
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                readRegs = null;
            }

            return new CommandResult<ushort>(readRegs);
        }

        public override CommandResult<bool> ReadInputs(byte devAdr, ushort startAdr, ushort count)
        {
            bool[] readRegs = null;
            if (_modbusMaster == null)
            {
                return new CommandResult<bool>(readRegs);
            }

            // Discrete inputs are capped at 124 instead of 120.
            if (count > 124)
            {
                count = 124;
            }

            try
            {
                readRegs = _modbusMaster.ReadInputs(devAdr, startAdr, count);
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                readRegs = null;
            }

            return new CommandResult<bool>(readRegs);
        }

        public override CommandResult<bool> WriteHoldingRegister(byte devAdr, ushort adr, ushort val, bool isAlwaysValid)
        {
            var result = new bool[] { false };
            if (_modbusMaster == null)
            {
                return new CommandResult<bool>(result);
            }

            try
            {
                // isAlwaysValid is passed to the master's WriteSingleRegister overload. True is
                // reported only when the call returns without an exception.
                _modbusMaster.WriteSingleRegister(devAdr, adr, val,isAlwaysValid);
                result[0] = true;
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                result[0] = false;
            }

            return new CommandResult<bool>(result);
        }

        public override CommandResult<bool> WriteHoldingRegisters(byte devAdr, ushort startAdr, ushort[] regData)
        {
            var result = new bool[] { false };
            // A null or empty block is rejected before any traffic, with result false.
            if ((_modbusMaster == null) || (regData == null) || (regData.Length == 0))
            {
                return new CommandResult<bool>(result);
            }

            try
            {
                _modbusMaster.WriteMultipleRegisters(devAdr, startAdr, regData);
                result[0] = true;
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                result[0] = false;
            }

            return new CommandResult<bool>(result);
        }

        public override CommandResult<bool> WriteDeviceAddress(ushort serial, ushort modification, ushort newAdr)
        {
            var result = new bool[] {false};
            // Failures here, including the range check, return null data rather than a false flag,
            // unlike the other writes.
            CommandResult<bool> ret = null;
            if (_modbusMaster == null)
            {
                ret = new CommandResult<bool>(null);
                return ret;
            }

            // New addresses outside 1..240 are rejected without sending anything.
            if ((newAdr > 240) || (newAdr <= 0))
            {
                ret = new CommandResult<bool>(null);
                return ret;
            }

            try
            {
                _modbusMaster.WriteDeviceAdress(serial, modification, newAdr);
                result[0] = true;
                ret = new CommandResult<bool>(result);
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                result[0] = false;
                ret = new CommandResult<bool>(null);
            }

            return ret;
        }

        public override CommandResult<bool> WriteCoil(byte devAdr, ushort adr, bool val, bool isAlwaysValid)
        {
            var result = new bool[] { false };
            if (_modbusMaster == null)
            {
                return new CommandResult<bool>(result);
            }

            try
            {
                _modbusMaster.WriteSingleCoil(devAdr, adr, val);
                result[0] = true;
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                result[0] = false;
            }

            return new CommandResult<bool>(result);
        }

        public override CommandResult<bool> WriteCoils(byte devAdr, ushort startAdr, bool[] values)
        {
            var result = new bool[] { false };
            if ((_modbusMaster == null) || (values == null) || (values.Length == 0))
            {
                return new CommandResult<bool>(result);
            }

            try
            {
                _modbusMaster.WriteMultipleCoils(devAdr, startAdr, values);
                result[0] = true;
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
                result[0] = false;
            }

            return new CommandResult<bool>(result);
        }
    }
}
