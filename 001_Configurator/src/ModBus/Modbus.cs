/*
 * Defines the contract for the Modbus transports. ModbusBase covers connecting, disconnecting and
 * disposing, and Modbus<T> adds reads and writes of coils, inputs and registers on one device
 * address, with T as the register element type. Each operation returns a CommandResult, so callers
 * check IsValid or the returned data instead of catching exceptions.
 */
using System;
using Configurator.Connections;

namespace Configurator.ModBus
{
    public abstract class Modbus<T> : ModbusBase where T : struct
    {
        public abstract CommandResult<bool> ReadCoils(byte devAdr, ushort startAdr, ushort count );

        public abstract CommandResult<bool> ReadInputs(byte devAdr, ushort startAdr, ushort count );

        public abstract CommandResult<T> ReadHoldingRegisters(byte devAdr, ushort startAdr, ushort count );

        public abstract CommandResult<T> ReadInputRegisters(byte devAdr, ushort startAdr, ushort count );

        public abstract CommandResult<bool> WriteCoil(byte devAdr, ushort adr, bool val, bool isAlwaysValid );

        public abstract CommandResult<bool> WriteHoldingRegister(byte devAdr, ushort adr, ushort val, bool isAlwaysValid);

        public abstract CommandResult<bool> WriteCoils(byte devAdr, ushort startAdr, bool[] values );

        public abstract CommandResult<bool> WriteHoldingRegisters(byte devAdr, ushort startAdr, T[] regData );

        public abstract CommandResult<bool> WriteDeviceAddress(ushort serial, ushort modification, ushort newAdr);

        protected Modbus(Connector connector)
        {
            Connector = connector;
            Connector.IsReady();
        }

        protected Modbus()
        {
            // This constructor leaves Connector null, so a subclass that uses it must assign
            // Connector itself through the protected setter.
            Connector = null;
        }

        public Connector Connector { get; protected set; }
    }

    public abstract class ModbusBase : IDisposable
    {
        public abstract bool Connect(byte devAdr = 1, int readTimeout = 100, int writeTimeout = 100);
        public abstract void Disconnect();
        public abstract void Dispose();
    }
}
