/*
 * Implements Modbus<ushort> by sending RTU frames over a TCP socket. Each read or write builds a
 * ModbusIpCommand and calls its Over variant, so every call opens and closes its own connection.
 * Reads return the data or an invalid result, and writes return a valid result that carries one
 * success flag. Device readdressing is handled inline: it writes the new address twice, then reads
 * back from it.
 */
using System;
using System.Threading.Tasks;
using Configurator.Connections;
using Configurator.Connections.Tcp;

namespace Configurator.ModBus
{
    internal class ModbusOverTcp : Modbus<ushort>
    {
        public ModbusOverTcp(Connector connector)
        : base(connector)
        {
            // Typed copy of the connector, needed for its EndPoint in Connect and
            // WriteDeviceAddress; the cast throws when the connector is not a ConnectorTcp.
            ConnectorTcp = (ConnectorTcp)connector;
        }

        public ConnectorTcp ConnectorTcp { get; set; }

        /// <summary>
        /// Probes the device by reading one holding register at address 1 from devAdr; true means a
        /// response array came back.
        /// </summary>
        public override bool Connect(byte devAdr = 1, int readTimeout = 100, int writeTimeout = 100)
        {
            var modbusIpCommand = new ModbusIpCommand<ushort>(OfCommandName.ReadHoldingRegisters, ConnectorTcp, devAdr, 1, 1);

            return modbusIpCommand.GetOverTcp().IsValid;
        }

        /// <summary>
        /// No socket outlives a single command, so there is nothing to release here or in Dispose.
        /// </summary>
        public override void Disconnect() { }

        public override void Dispose() { }

        public override CommandResult<bool> ReadCoils(byte devAdr, ushort startAdr, ushort count)
        {
            var modbusIpCommand = new ModbusIpCommand<bool>(OfCommandName.ReadCoils, Connector, devAdr, startAdr, count);
            return modbusIpCommand.GetOverTcp();
        }

        public override CommandResult<ushort> ReadHoldingRegisters(byte devAdr, ushort startAdr, ushort count)
        {
            var modbusIpCommand = new ModbusIpCommand<ushort>(OfCommandName.ReadHoldingRegisters, Connector, devAdr, startAdr, count);
            return modbusIpCommand.GetOverTcp();
        }

        public override CommandResult<ushort> ReadInputRegisters(byte devAdr, ushort startAdr, ushort count)
        {
            var modbusIpCommand = new ModbusIpCommand<ushort>(OfCommandName.ReadInputRegisters, Connector, devAdr, startAdr, count);
            return modbusIpCommand.GetOverTcp();
        }

        public override CommandResult<bool> ReadInputs(byte devAdr, ushort startAdr, ushort count)
        {
            var modbusIpCommand = new ModbusIpCommand<bool>(OfCommandName.ReadInputs, Connector, devAdr, startAdr, count);
            return modbusIpCommand.GetOverTcp();
        }

        public override CommandResult<bool> WriteCoil(byte devAdr, ushort adr, bool val, bool isAlwaysValid)
        {
            // The arguments are boxed in the order the reflected master method receives them: byte
            // device, ushort address, bool value, then isAlwaysValid.
            var args = new object[] { devAdr, adr, val, isAlwaysValid };
            var modbusIpCommand = new ModbusIpCommand<bool>(OfCommandName.WriteCoil, Connector );
            return modbusIpCommand.PushOverTcp(args);
        }

        public override CommandResult<bool> WriteCoils(byte devAdr, ushort startAdr, bool[] values)
        {
            var args = new object[] { devAdr, startAdr, values };
            var modbusIpCommand = new ModbusIpCommand<bool>( OfCommandName.WriteCoils, Connector );
            return modbusIpCommand.PushOverTcp(args);
        }

        /// <summary>
        /// Readdresses the device selected by serial and modification with its own socket and
        /// timing: 2 s socket timeouts, up to 10 s to connect and 200 ms Modbus timeouts.
        /// </summary>
        public override CommandResult<bool> WriteDeviceAddress(ushort serial, ushort modification, ushort newAdr)
        {
            
            var result = new bool[1];
            var timeOutSlave = 2000;

            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    client.ReceiveTimeout = timeOutSlave;
                    client.SendTimeout = timeOutSlave;
                    client.ConnectAsync(ConnectorTcp.EndPoint.Address.ToString(), ConnectorTcp.EndPoint.Port).Wait(10000);
                    using (var master = global::Modbus.Device.ModbusSerialMaster.CreateRtu(client))
                    {
                        master.Transport.ReadTimeout = 200;
                        master.Transport.WriteTimeout = 200;
                        Task<ushort[]> task2;
                        // The write is sent twice, and each attempt swallows its exception, so
                        // only the read-back below decides success.
                        for (var j = 1; j <= 2; ++j)
                        {
                            try
                            {
                                try
                                {
                                    master.WriteDeviceAdress(serial, modification, newAdr);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            finally
                            {
                                // The pause follows every attempt, failed or not, so the two
                                // attempts add 1 s before the read-back.
                                System.Threading.Thread.Sleep(500);
                            }
                        }

                        // (byte)newAdr keeps the low 8 bits, so 300 would become 44;
                        // ReadWriteHandler already limits the address to 1..240.
                        task2 = master.ReadHoldingRegistersAsync((byte)newAdr, 1, 1);
                        task2.Wait();
                        // A timeout or fault throws from Wait instead of giving null, so result[0]
                        // stays false and the catch below logs the exception.
                        result[0] = task2.Result != null;
                    }
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);
            }
            catch (Exception ex)
            {
                if (ex is AggregateException ae)
                {
                    foreach (var x in ae.InnerExceptions)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(x.Message);
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);
                }
            }

            // As with PushOverTcp, the result is always IsValid, and Data[0] holds the outcome of
            // the read-back.
            return new CommandResult<bool>(result);
        }

        public override CommandResult<bool> WriteHoldingRegister(byte devAdr, ushort adr, ushort val, bool isAlwaysValid)
        {
            var args = new object[] { devAdr, adr, val, isAlwaysValid};
            var modbusIpCommand = new ModbusIpCommand<bool>(OfCommandName.WriteHoldingRegister, Connector );
            return modbusIpCommand.PushOverTcp(args);
        }

        public override CommandResult<bool> WriteHoldingRegisters(byte devAdr, ushort startAdr, ushort[] regData)
        {
            var args = new object[] { devAdr, startAdr, regData };
            var modbusIpCommand = new ModbusIpCommand<bool>( OfCommandName.WriteHoldingRegisters, Connector );
            return modbusIpCommand.PushOverTcp(args);
        }
    }
}
