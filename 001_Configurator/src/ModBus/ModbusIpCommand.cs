/*
 * Runs one Modbus command against the endpoint of a ConnectorTcp, opening a new TcpClient and
 * NModbus master for each call and disposing both before it returns. The constructor fixes the
 * command name and, for reads, the slave, start address and count. The Get methods read data and
 * the Push methods send writes with caller-supplied arguments. The Ip variants use Modbus TCP
 * framing, and the Over variants wrap the same socket in an RTU master. The master method is found
 * by reflection from the command name, and exceptions inside a call are logged and reflected in
 * the returned result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Configurator.Connections;
using Configurator.Connections.Tcp;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Tools;
using Modbus.Device;

namespace Configurator.ModBus
{
    public class ModbusIpCommand<T> where T : struct
    {
        private readonly ConnectorTcp _connector;
        private readonly OfCommandName _commandName;
        private readonly byte _slaveId;
        private readonly ushort _startAdr;
        private readonly ushort _count;
        private readonly int _tcpTimeOut;

        public ModbusIpCommand(OfCommandName commandName, Connector connector, byte slaveId, ushort startAdr, ushort count) : this(commandName, connector)
        {
            _slaveId = slaveId;
            _startAdr = startAdr;
            _count = count;
        }

        public ModbusIpCommand(OfCommandName commandName ,Connector connector)
        {
            _connector = (ConnectorTcp) connector;
            _commandName = commandName;

            // Because ?? binds looser than +, the fallback is ReadTimeout plus 400 when there is
            // no client TimeOutModbus, or 300 + 400 = 700 ms when ReadTimeout is unset. The cast
            // requires Parameters to be a ConnectorTcpClient or null.
            _tcpTimeOut = ((ConnectorTcpClient) _connector.Parameters)?.TimeOutModbus ?? _connector.ReadTimeout.GetValueOrDefault(300) + 400;
        }

        /// <summary>
        /// Returns a one-element array rather than null, so the result is always IsValid. Data[0]
        /// becomes true only after the reflected call's task finishes without an exception.
        /// </summary>
        public CommandResult<bool> PushTcp (params object[] args)
        {
            var result = new bool[1];
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    // Waits at most _tcpTimeOut ms for the connection; if it is not up by then,
                    // the master steps below throw and the handlers log the exception.
                    client.ConnectAsync(_connector.EndPoint.Address.ToString(), _connector.EndPoint.Port).Wait(_tcpTimeOut);
                    using (var master = ModbusIpMaster.CreateIp( client ))
                    {
                        master.Transport.ReadTimeout = _connector.ReadTimeout.GetValueOrDefault();
                        // args go to the reflected method in order, so their count and boxed types
                        // must match its parameters. Wait rethrows a faulted task as an
                        // AggregateException.
                        var task = (Task) GetCommand(master.GetType()).Invoke(master, args);
                        task.Wait();
                        result[0] = true;
                    }
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);
            }
            catch (Exception ex)
            {
                // Wait and Result wrap failures in an AggregateException, so each inner message is
                // logged separately.
                if (ex is AggregateException ae)
                {
                    foreach(var x in ae.InnerExceptions)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(x.Message);
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);
                }
            }
            return new CommandResult<bool>(result);
        }

        /// <summary>
        /// Same flow as PushTcp but with RTU framing over the TCP stream; WriteDeviceAdress is
        /// called directly and synchronously instead of through reflection.
        /// </summary>
        public CommandResult<bool> PushOverTcp (object[] args)
        {
            var result = new bool[1];
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    client.ConnectAsync(_connector.EndPoint.Address.ToString(), _connector.EndPoint.Port).Wait(_tcpTimeOut);
                    using (var master = ModbusSerialMaster.CreateRtu( client ))
                    {
                        master.Transport.ReadTimeout = _connector.ReadTimeout.GetValueOrDefault();
                        if (_commandName == OfCommandName.WriteDeviceAdress)
                        {
                            // Unboxing needs each element to be a boxed ushort; a boxed int throws
                            // InvalidCastException, which the general catch logs.
                            master.WriteDeviceAdress((ushort)args[0], (ushort)args[1], (ushort)args[2]);
                        }
                        else
                        {
                            var task = (Task) GetCommand(master.GetType()).Invoke(master, args);
                            task.Wait();
                        }
                        result[0] = true;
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
                    foreach(var x in ae.InnerExceptions)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(x.Message);    
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);    
                }
            }
            return new CommandResult<bool>(result);
        }

        /// <summary>
        /// Reads _count items of type T from _slaveId at _startAdr; on any exception result stays
        /// null, so the returned CommandResult has IsValid false.
        /// </summary>
        public CommandResult<T> GetOverTcp()
        {
            T[] result = null;
            
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    client.ConnectAsync(_connector.EndPoint.Address.ToString(), _connector.EndPoint.Port).Wait(_tcpTimeOut);

                    using (var master = ModbusSerialMaster.CreateRtu(client))
                    {
                        master.Transport.ReadTimeout = _connector.ReadTimeout.GetValueOrDefault();
                        // The reflected method must return Task<T[]>, for example bool for coils
                        // and ushort for registers; any other type throws InvalidCastException,
                        // which is logged.
                        var task = (Task<T[]>)GetCommand(master.GetType()).Invoke(master, new object[] { _slaveId, _startAdr, _count });
                        result = task.Result;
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
                    foreach(var x in ae.InnerExceptions)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(x.Message);    
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);    
                }
            }
            
            return new CommandResult<T>(result);
        }

        /// <summary>
        /// Modbus TCP counterpart of GetOverTcp; only the master type differs.
        /// </summary>
        public CommandResult<T> GetTcp()
        {
            T[] result = null;
            
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    client.ConnectAsync(_connector.EndPoint.Address.ToString(), _connector.EndPoint.Port).Wait(_tcpTimeOut);
                
                    using (var master = ModbusIpMaster.CreateIp( client ))
                    {
                        master.Transport.ReadTimeout = _connector.ReadTimeout.GetValueOrDefault();
                        var task = (Task<T[]>)GetCommand(master.GetType()).Invoke(master, new object[] { _slaveId, _startAdr, _count });
                        result = task.Result;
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
                    foreach(var x in ae.InnerExceptions)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(x.Message);    
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);    
                }
            }
            
            return new CommandResult<T>(result);
        }

        #region helpers

        /// <summary>
        /// Compares names case-insensitively against D + "Async", where D is
        /// _commandName.GetDescription(), or against D alone for WriteDeviceAdress. It keeps only
        /// overloads with more than two parameters whose first parameter is a Byte slave address.
        /// SingleOrDefault gives null when nothing matches, which makes the later Invoke throw, and
        /// it throws itself when more than one overload qualifies.
        /// </summary>
        private System.Reflection.MethodInfo GetCommand(Type type)
        {
            return type.GetMethods().SingleOrDefault( m => 
                m.Name.ToLowerInvariant() == (_commandName.GetDescription() + ( _commandName == OfCommandName.WriteDeviceAdress ?  "" : "Async" )).ToLowerInvariant() 
                && m.GetParameters().Length > 2 && m.GetParameters()[0].ParameterType.Name == "Byte");
        }

        #endregion
    }
}
