/*
 * Dispatches a parsed command by name to ParamsHandler or ReadWriteHandler and sends the resulting
 * CommandResult back to the client. Handlers that touch the connection or the device run under one
 * static lock, so only one of them executes at a time. getConnectorParams and getPortList run
 * without that lock. The lock and unlock commands maintain lockClient, the address that owns
 * device access; the listener's worker reads it to hold back other clients' synchronous commands.
 */
using System;
using System.Net;
using Configurator.Protocol.Connection;
using ConfiguratorTypes.Protocol;
using NLog;

namespace Configurator.Protocol
{
    internal static class CommandHandler
    {
        /// <summary>
        /// IPAddress.None means no client owns access. The listener thread reads this field without
        /// taking _syncObj.
        /// </summary>
        public static IPAddress lockClient = IPAddress.None;
        /// <summary>
        /// Shared by the serialized handlers, lock/unlock and response sending, so these never
        /// overlap with each other.
        /// </summary>
        static readonly object _syncObj = new object();
        public static void AcceptRequest(ClientRequest clientRequest)
        {
            if (clientRequest == null || clientRequest.Command == null)
            {
                LogManager.GetCurrentClassLogger().Warn($"Принята неопознанная команда от {clientRequest.RequestContext.Request.RemoteEndPoint.Address}");
                
                return;
            }

            Command cmd = clientRequest.Command;
            CommandResult result = new CommandResult();

            #region ProcessOnLockDelegate
            // A local function that captures cmd and result, so each case only names its handler.
            void ProcessOnLock(Func<Command, CommandResult> handler)
            {
                lock (_syncObj)
                {
                    result = handler(cmd);
                }
            }
            #endregion

            switch (cmd.Name)
            {
               
                case "setConnectorParams":
                    ProcessOnLock(ParamsHandler.SetConnectorParams);
                    break;
                
                case "connect":
                    ProcessOnLock(ParamsHandler.Connect);
                    break;

                case "disconnect":
                    ProcessOnLock(ParamsHandler.Disconnect);
                    break;

                case "findParams":
                    ProcessOnLock(ParamsHandler.FindParams);
                    break;

                case "stopFindParams":
                    ProcessOnLock(ParamsHandler.StopFindParams);
                    break;

                case "closeServer":
                    ProcessOnLock(ParamsHandler.CloseServer);
                    break;
              
                #region ModbusRWCommands
                
  
                case "readModel":
                    ProcessOnLock(ReadWriteHandler.ReadModel);
                    break;

                case "readModification":
                    ProcessOnLock(ReadWriteHandler.ReadModification);
                    break;

                case "readCoils":
                    ProcessOnLock(ReadWriteHandler.ReadCoils);
                    break;

                case "readInputs":
                    ProcessOnLock(ReadWriteHandler.ReadInputs);
                    break;

                case "readHoldingRegisters":
                    ProcessOnLock(ReadWriteHandler.ReadHoldingRegisters);
                    break;

                case "readInputRegisters":
                    ProcessOnLock(ReadWriteHandler.ReadInputRegisters);
                    break;

                case "writeCoil":
                    ProcessOnLock(ReadWriteHandler.WriteCoil);
                    break;

                case "writeCoils":
                    ProcessOnLock(ReadWriteHandler.WriteCoils);
                    break;

                case "writeHoldingRegister":
                    ProcessOnLock(ReadWriteHandler.WriteHoldingRegister);
                    break;

                case "writeHoldingRegisters":
                    ProcessOnLock(ReadWriteHandler.WriteHoldingRegisters);
                    break;

                case "writeDeviceAdress":
                    ProcessOnLock(ReadWriteHandler.WriteDeviceAddress);
                    break;
                
                // Serialized here even though ParseCommand lets pingGateway skip the lock check in
                // the queue.
                case "pingGateway":
                    ProcessOnLock(ParamsHandler.PingGateway);
                    break;
                #endregion
               




                // These two only read state, so they run outside the lock.
                case "getConnectorParams":
                    result = ParamsHandler.GetConnectorParams(cmd);
                    break;

                case "getPortList":
                    result = ParamsHandler.GetPortList(cmd);
                    break;

                case "lock":
                    lock (_syncObj)
                    {
                        // Granted when access is free or already held by the same address, so a
                        // repeated lock from the owner also succeeds. Any other address gets code
                        // 1.
                        if (lockClient.Equals(clientRequest.RequestContext.Request.RemoteEndPoint.Address) || lockClient.Equals(IPAddress.None))
                        {
                            lockClient = clientRequest.RequestContext.Request.RemoteEndPoint.Address;
                            result.IsSuccess = true;
                        }
                        else
                        {
                            result.IsSuccess = false;
                            result.CommandError.Code = 1;
                            result.CommandError.Message = "Запись/чтение осуществляется другим пользователем. Повторите попытку позже";
                        }
                    }
                    break;

                case "unlock":
                    lock (_syncObj)
                    {
                        // Reported as success for every caller, but only the owner's address
                        // clears the lock.
                        result.IsSuccess = true;
                        if (lockClient.Equals(clientRequest.RequestContext.Request.RemoteEndPoint.Address))
                        {
                            lockClient = IPAddress.None;
                        }
                    }
                    break;


                default:
                    // Names with no case here get code 1 and "Unknown command".
                    result.CommandError.Code = 1;
                    result.CommandError.Message = "Unknown command";
                    break;
            }

            // The reply is sent under the same lock, so it waits for any handler running on
            // another thread to finish.
            lock (_syncObj)
            {
                if (!clientRequest.SendResponse(result))
                {
                    LogManager.GetCurrentClassLogger().Warn($"Ошибка отправки ответа на {cmd.Name} клиенту: {clientRequest.RequestContext.Request.RemoteEndPoint.Address}");
                }
            }
        }
    }
}
