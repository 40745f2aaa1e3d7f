/*
 * Implements the Modbus operations over a ConnectorTcp by building one ModbusIpCommand per call:
 * reads go through GetTcp, writes go through PushTcp, and each call returns that command's
 * CommandResult. The connector holds only endpoint and timeout data, since its Connect and
 * Disconnect do nothing. Changing a device address works differently: it opens its own TcpClient
 * with an NModbus IP master, sends the change twice and then reads back from the new address.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Configurator.Connections;
using Configurator.Connections.Tcp;
using Modbus.Device;
using NLog;

namespace Configurator.ModBus
{
    /// <summary>
    /// Класст для работы по протоколу Modbus TCP
    /// </summary>
    class ModbusTcp : Modbus<UInt16>
    {
        public ConnectorTcp ConnectorTcp { get; set; }
        public ModbusTcp(Connector connector)
            : base(connector)
        {
            // The cast throws InvalidCastException for any other connector kind, so this class
            // works only with a ConnectorTcp.
            ConnectorTcp = (ConnectorTcp)connector;
        }

       
        public override bool Connect(Byte devAdr =1, Int32 readTimeout = 100, Int32 writeTimeout = 100)
        {
            // Counts as connected when the device answers a read of one holding register at
            // address 1.
            return new ModbusIpCommand<UInt16>(OfCommandName.ReadHoldingRegisters, ConnectorTcp, devAdr, 1, 1).GetTcp().IsValid;
        }

        public override void Disconnect()
        {
            // With a ConnectorTcp both calls are empty methods, so nothing is released here.
            Connector.Disconnect();
            Connector.Dispose();
        }

        public override void Dispose()
        {
            this.Disconnect();
        }

        public override CommandResult<bool> ReadCoils(byte devAdr, ushort startAdr, ushort count)
        {
            return new ModbusIpCommand<bool>(OfCommandName.ReadCoils, ConnectorTcp, devAdr, startAdr, count).GetTcp();
        }

        public override CommandResult<UInt16> ReadHoldingRegisters(byte devAdr, ushort startAdr, ushort count)
        {
            return new ModbusIpCommand<UInt16>(OfCommandName.ReadHoldingRegisters, ConnectorTcp, devAdr, startAdr, count).GetTcp();
        }

        public override CommandResult<UInt16> ReadInputRegisters(byte devAdr, ushort startAdr, ushort count)
        {
            return new ModbusIpCommand<UInt16>(OfCommandName.ReadInputRegisters, ConnectorTcp, devAdr, startAdr, count).GetTcp();
        }

        public override CommandResult<bool> ReadInputs(byte devAdr, ushort startAdr, ushort count)
        {
            return new ModbusIpCommand<bool>(OfCommandName.ReadInputs, ConnectorTcp, devAdr, startAdr, count).GetTcp();
        }

        public override CommandResult<bool> WriteCoil(byte devAdr, ushort adr, bool val, bool isAlwaysValid)
        {
            return new ModbusIpCommand<bool>(OfCommandName.WriteCoil, ConnectorTcp).PushTcp(devAdr, adr, val, isAlwaysValid);
        }

        public override CommandResult<bool> WriteCoils(byte devAdr, ushort startAdr, bool[] values)
        {
            return new ModbusIpCommand<bool>(OfCommandName.WriteCoils, ConnectorTcp).PushTcp(devAdr, startAdr, values);
        }

        public override CommandResult<bool> WriteDeviceAddress(ushort serial, ushort modification, ushort newAdr)
        {
            var result = new bool[] { false };
            // Socket timeouts are 2 s, while the Modbus transport below uses 200 ms per read or
            // write.
            var timeout = 2000;

            try
            {
                using (var mbTcpClient = new TcpClient())
                {
                    mbTcpClient.ReceiveTimeout = timeout;
                    mbTcpClient.SendTimeout = timeout;
                    // Blocks for at most 10 s. The address and port come from the connector's
                    // endpoint.
                    mbTcpClient.ConnectAsync(ConnectorTcp.EndPoint.Address.ToString(), ConnectorTcp.EndPoint.Port).Wait(10000);

                    using (ModbusIpMaster master = ModbusIpMaster.CreateIp(mbTcpClient))
                    {
                        master.Transport.ReadTimeout = 200;
                        master.Transport.WriteTimeout = 200;

                        // The address change is sent twice, 500 ms apart. Errors are swallowed
                        // because success is judged only by the read-back that follows, not by the
                        // write replies.
                        for (int i = 0; i < 2; i++)
                        {
                            try
                            {
                                master.WriteDeviceAdress(serial, modification, newAdr);
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                System.Threading.Thread.Sleep(500);
                            }
                        }

                        // Reading holding register 1 from newAdr confirms the device now answers
                        // at its new address. For example, newAdr 17 sends the read to unit 17.
                        Task<ushort[]> task = master.ReadHoldingRegistersAsync((byte)newAdr, 1, 1);
                        task.Wait();

                        result[0] = task.Result != null;
                    }
                }
            }
            catch (SocketException e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e.Message);
            }
            catch (Exception exc)
            {
                // Waiting on a task wraps failures in an AggregateException, so each inner message
                // is logged separately.
                if (exc is AggregateException ex)
                {
                    foreach (Exception er in ex.InnerExceptions)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(er.Message);
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(exc.Message);
                }
            }

            // The data holds a single flag that is true only when the read-back returned
            // registers.
            return new CommandResult<bool>(result);
        }

       

        public override CommandResult<bool> WriteHoldingRegister(byte devAdr, ushort adr, ushort val, bool isAlwaysValid)
        {
            return new ModbusIpCommand<bool>(OfCommandName.WriteHoldingRegister, ConnectorTcp).PushTcp(devAdr, adr, val, isAlwaysValid);
        }

        public override CommandResult<bool> WriteHoldingRegisters(byte devAdr, ushort startAdr, ushort[] regData)
        {
            return new ModbusIpCommand<bool>(OfCommandName.WriteHoldingRegisters, ConnectorTcp).PushTcp(devAdr, startAdr, regData);
        }

    }
}
