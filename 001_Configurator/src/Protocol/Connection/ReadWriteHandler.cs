/*
 * Turns a protocol Command into a Modbus call on Manager.Instance.Modbus and packs the reply into
 * a CommandResult. Each public handler picks the Modbus method and, for writes, reads and checks
 * the value. A shared helper then range-checks devAdr and the addresses, calls the method through
 * a delegate, and stores the returned array as XML under data with its length under count. A
 * failed check returns early with CommandError code 1. ReadModel and ReadModification add fixed
 * arguments and set the connector timeout before reading.
 */
using System;
using System.Linq;
using Configurator.ModBus;
using ConfiguratorTypes.Protocol;

namespace Configurator.Protocol.Connection
{
    internal static class ReadWriteHandler
    {
        /// <summary>
        /// The delegates mirror the Modbus&lt;T&gt; signatures, so through method-group conversion
        /// one helper per call shape serves several Modbus methods.
        /// </summary>
        private delegate CommandResult<TData> ReadDataFunc<TData>(byte devAdr, ushort startAdr, ushort count) where TData : struct;
        private delegate CommandResult<bool> WriteMultipleDataFunc<TData>(byte devAdr, ushort startAdr, TData[] vals) where TData : struct;
        private delegate CommandResult<bool> WriteSingleDataFunc<TData>(byte devAdr, ushort adr, TData val, bool isAlwaysValid) where TData : struct;

        public static CommandResult ReadCoils(Command cmd)
        {
            return ReadData<bool>( cmd, Manager.Instance.Modbus.ReadCoils );
        }

        public static CommandResult ReadInputs(Command cmd)
        {
            return ReadData<bool>(cmd, Manager.Instance.Modbus.ReadInputs);
        }

        public static CommandResult ReadHoldingRegisters(Command cmd)
        {
            return ReadData<ushort>(cmd, Manager.Instance.Modbus.ReadHoldingRegisters);
        }

        public static CommandResult ReadInputRegisters(Command cmd)
        {
            return ReadData<ushort>(cmd, Manager.Instance.Modbus.ReadInputRegisters);
        }

        public static CommandResult WriteHoldingRegister(Command cmd)
        {
            var res = new CommandResult();
            // A missing val comes back as -1 and fails the range check, as 70000 does.
            var val = cmd.Arguments.getIntVal("val", -1);
            if (val < 0 || val > 65535)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"val must be in [0,65535] range";
                return res;
            }
            res = WriteSingleData<ushort>(cmd, Manager.Instance.Modbus.WriteHoldingRegister, (ushort)val);
            return res;
        }

        public static CommandResult WriteHoldingRegisters(Command cmd)
        {
            var res = new CommandResult();
            var val = XMLSerializer.Deserialize<DataWrapper<ushort>>(cmd.Arguments.getStringVal("vals", ""));
            // Only a null or empty deserialized list is rejected; each element is already a ushort
            // after deserialization.
            if (val == null || val.data == null || val.data.Length == 0)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"vals must be in [0,65535] range";
                return res;
            }

            res = WriteMultipleData<ushort>(cmd, Manager.Instance.Modbus.WriteHoldingRegisters, val.data);
            return res;
        }

        public static CommandResult WriteCoil(Command cmd)
        {
            var res = new CommandResult();
            // A missing val defaults to false, so the coil is written off.
            var val = cmd.Arguments.getBoolVal("val", false);

            res = WriteSingleData<bool>( cmd, Manager.Instance.Modbus.WriteCoil, val );
            return res;
        }

        public static CommandResult WriteCoils(Command cmd)
        {
            var res = new CommandResult();
            var val = XMLSerializer.Deserialize<DataWrapper<bool>>(cmd.Arguments.getStringVal("vals", ""));
            if (val == null || val.data == null || val.data.Length == 0)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"vals must be in [true, false] set";
                return res;
            }
            res = WriteMultipleData<bool>(cmd , Manager.Instance.Modbus.WriteCoils, val.data );
            return res;
        }

        public static CommandResult WriteDeviceAddress(Command cmd)
        {
            var res = new CommandResult();
            // A missing serial stays -1 and becomes 65535 when cast to ushort below; a missing
            // modification defaults to 1.
            var serial = cmd.Arguments.getIntVal( "serial", -1 );
            var modification = cmd.Arguments.getIntVal( "modification", 1 );
            var devAdr = cmd.Arguments.getIntVal( "devAdr", -1 );
            // Address 0 is refused here, although the read and write helpers accept it.
            if (devAdr > 240 || devAdr <= 0)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"devAdr must be in (0,240] range";
                return res;
            }
            CommandResult<bool> result = null;

            try
            {
                result = Manager.Instance.Modbus.WriteDeviceAddress((ushort)serial, (ushort)modification, (ushort)devAdr );

            }catch (NullReferenceException)
            {
                // If Modbus is not set up, the call ends up in this catch and fails with code 1.
                res.CommandError.Code = 1;
                res.CommandError.Message = $"Modbus is not set up";
                return res;
            }

            // IsValid only shows that a result array exists; whether readdressing worked is in
            // Data[0], which is copied into IsSuccess below.
            if (!result.IsValid)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"Command result is not valid";
                return res;
            }
            res.Arguments.Add( "count", result.RowsCount.ToString() );
            res.Arguments.Add( "data", XMLSerializer.Serialize(new DataWrapper<bool>(result.Data)) );
            res.IsSuccess = result?.Data?.FirstOrDefault() == true;
            return res;
        }

        public static CommandResult ReadModel(Command cmd)
        {
            var model = Settings.Instance.ModelRegister;
            // The register address comes from Settings and is added to the command, so ReadData
            // reads it like any other startAdr.
            cmd.Arguments.Add("startAdr", model.ToString());
            cmd.Arguments.Add("count", 1.ToString());
            // The timeout, 100 ms unless the command gives one, is stored on the shared connector
            // and stays in effect for later commands.
            SetTimeOut( cmd.Arguments.getIntVal("timeOut", 100));
            return ReadData<ushort>(cmd, Manager.Instance.Modbus.ReadHoldingRegisters);
        }

        public static CommandResult ReadModification(Command cmd)
        {
            var modification = Settings.Instance.ModificationRegister;
            cmd.Arguments.Add("startAdr", modification.ToString());
            cmd.Arguments.Add("count", 1.ToString());
            SetTimeOut(cmd.Arguments.getIntVal("timeOut", 100));
            return ReadData<ushort>(cmd, Manager.Instance.Modbus.ReadHoldingRegisters);
        }

        /// <summary>
        /// Only ModbusTcp and ModbusOverTcp connectors are updated; any other Modbus type keeps its
        /// timeout. In ModbusIpCommand this value becomes the transport read timeout and feeds the
        /// connect wait when no client TimeOutModbus is set.
        /// </summary>
        private static void SetTimeOut(int timeOut)
        {
            var modbus = Manager.Instance.Modbus as ModbusTcp;
            if (modbus != null)
            {
                (modbus.Connector as Connections.Tcp.ConnectorTcp).ReadTimeout = timeOut;
                return;
            }
            var modbusOverTcp = Manager.Instance.Modbus as ModbusOverTcp;
            if (modbusOverTcp != null)
                (modbusOverTcp.Connector as Connections.Tcp.ConnectorTcp).ReadTimeout = timeOut;
        }

        #region helpers

        /// <summary>
        /// Missing arguments read as -1 and fail the range checks, so the command must carry
        /// devAdr, startAdr and count. For example, devAdr 241 or count 70000 returns code 1
        /// without touching the bus, while count 0 passes.
        /// </summary>
        private static CommandResult ReadData<T>(Command cmd, ReadDataFunc<T> readDataDelegate) where T : struct
        {
            var res = new CommandResult();
            var devAdr = cmd.Arguments.getIntVal("devAdr", -1);
            var startAdr = cmd.Arguments.getIntVal("startAdr", -1);
            var count = cmd.Arguments.getIntVal("count", -1);

            if (devAdr > 240 || devAdr < 0)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"devAdr must be in [0,240] range";
                return res;
            }

            if (startAdr < 0 || startAdr > 65535 || count < 0 || count > 65535)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"startAdr or count must be in [0,65535] range";
                return res;
            }

            // The checks above keep these casts from wrapping.
            var result = readDataDelegate((byte) devAdr, (ushort) startAdr, (ushort) count);

            // An invalid result means the transport produced no array, for example after a timeout
            // or a socket error.
            if (!result.IsValid)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"Command result is not valid";
                return res;
            }

            res.Arguments.Add("count", result.RowsCount.ToString());
            res.Arguments.Add("data", XMLSerializer.Serialize(new DataWrapper<T>(result.Data)));
            res.IsSuccess = true;
            return res;
        }

        /// <summary>
        /// val is not range-checked here; WriteHoldingRegister checks its int before converting,
        /// and bool needs no check.
        /// </summary>
        private static CommandResult WriteSingleData<T>(Command cmd, WriteSingleDataFunc<T> writeDataDelegate, T val) where T : struct
        {
            var res = new CommandResult();
            var devAdr = cmd.Arguments.getIntVal("devAdr", -1);
            var adr = cmd.Arguments.getIntVal("adr", -1);
            // isAlwaysValid defaults to false and is passed unchanged to the Modbus write.
            var isAlwaysValid = cmd.Arguments.getBoolVal("isAlwaysValid", false);

            if (devAdr > 240 || devAdr < 0)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"devAdr must be in [0,240] range";
                return res;
            }

            if (adr < 0 || adr > 65535)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"adr or val must be in [0,65535] range";
                return res;
            }

            var result = writeDataDelegate((byte) devAdr, (ushort) adr, val, isAlwaysValid);

            if (!result.IsValid)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"Command result is not valid";
                return res;
            }

            res.Arguments.Add("count", result.RowsCount.ToString());
            // Write results are bool arrays whatever T is, so data holds the transport's success
            // flag rather than the written value.
            res.Arguments.Add("data", XMLSerializer.Serialize(new DataWrapper<bool>(result.Data)));
            res.IsSuccess = true;
            return res;
        }

        /// <summary>
        /// Same checks as WriteSingleData without adr; the values array is passed on as given.
        /// </summary>
        private static CommandResult WriteMultipleData<T>(Command cmd, WriteMultipleDataFunc<T> writeDataDelegate, T[] vals) where T : struct
        {
            var res = new CommandResult();
            var devAdr = cmd.Arguments.getIntVal("devAdr", -1);
            var startAdr = cmd.Arguments.getIntVal("startAdr", -1);

            if (devAdr > 240 || devAdr < 0)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"devAdr must be in [0,240] range";
                return res;
            }

            if (startAdr < 0 || startAdr > 65535)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"startAdr or val must be in [0,65535] range";
                return res;
            }

            var result = writeDataDelegate((byte) devAdr, (ushort) startAdr, vals);

            if (!result.IsValid)
            {
                res.CommandError.Code = 1;
                res.CommandError.Message = $"Command result is not valid";
                return res;
            }

            res.Arguments.Add("count", result.RowsCount.ToString());
            res.Arguments.Add("data", XMLSerializer.Serialize(new DataWrapper<bool>(result.Data)));
            res.IsSuccess = true;
            return res;
        }

        #endregion
    }
}
