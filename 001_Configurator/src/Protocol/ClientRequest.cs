/*
 * Wraps one HTTP request taken in by the listener. The constructor reads the XML body into a
 * Command. By command name it then picks a lifetime and whether the request may skip the
 * client-lock check, and it stamps the creation time. The listener's worker thread polls
 * IsResponseSend, IsLifeTimeEnd and CanBeAsync to drop, time out or dispatch the request.
 * CommandHandler answers through SendResponse. If parsing fails, Command stays null and
 * CommandHandler treats the request as unrecognized.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using ConfiguratorTypes.Protocol;
using static ConfiguratorTypes.Utils;

namespace Configurator.Protocol
{
    internal class ClientRequest
    {
        public HttpListenerContext RequestContext { get; }
        public Command Command { get; private set; }

        public bool IsResponseSend { get; private set; }

        /// <summary>
        /// Stays true when the body can't be parsed, so such a request is dispatched without
        /// waiting for a lock owner.
        /// </summary>
        public bool CanBeAsync { get; private set; } = true;

        private readonly long _creationTimeMs;
        /// <summary>
        /// In milliseconds. Every switch branch in ParseCommand overwrites it, so the 60 s value
        /// remains only when parsing throws.
        /// </summary>
        private int _lifeTimeMs = 60000;
        public ClientRequest(HttpListenerContext requestContext)
        {
            RequestContext = requestContext;
            RequestContext.Response.KeepAlive = true;
            // Parsing runs before the timestamp is taken, so the lifetime counts from after the
            // body has been read.
            ParseCommand();
            _creationTimeMs = dateTimeToUnixTimeMs(DateTime.Now);
        }

        public bool IsLifeTimeEnd()
        {
            // Example: readCoils has 9900 ms. If created at t=1000, then at t=10899 the elapsed
            // time is 9899 < 9900 and it returns false; from t=10900 it returns true.
            if (dateTimeToUnixTimeMs(DateTime.Now) - _creationTimeMs < _lifeTimeMs) return false;
            
            return true;
        }

        public bool SendResponse(CommandResult commandResult)
        {
            try
            {
                // The reply is the XML form of the CommandResult in UTF-8. ContentLength64 must be
                // the byte count, not the character count, and is set before the write.
                byte[] buffer = Encoding.UTF8.GetBytes(XMLSerializer.Serialize(commandResult));
                RequestContext.Response.ContentEncoding = Encoding.UTF8;
                RequestContext.Response.ContentLength64 = buffer.Length;
                RequestContext.Response.OutputStream.Write(buffer, 0, buffer.Length);
                // Closing the output stream completes the HTTP response.
                RequestContext.Response.OutputStream.Close();
                // Set only after the write and close succeed. Any exception is swallowed, so the
                // method returns false and the caller logs it.
                IsResponseSend = true;
            }
            catch (Exception)
            {
                // Ignored
            }

            return IsResponseSend;
        }

        public void SendTimeoutError()
        {
            // Error code 1, with a message that names the timed-out command.
            var badResult = new CommandResult()
            {
                IsSuccess = false, CommandError = {Code = 1,  Message = $"Кончилось время ожидания выполнения команды \"{Command.Name}\""}
            };

            SendResponse(badResult);
        }
        
        


        private void ParseCommand()
        {
            string body = "";
            try
            {
                // Reads the whole body using the encoding the client declared.
                using (var reader = new StreamReader(RequestContext.Request.InputStream, RequestContext.Request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }

                Command = XMLSerializer.Deserialize<Command>(body);

                // Commands with CanBeAsync false wait in the listener queue while another address
                // holds the lock. Lifetimes range from 900 ms for closeServer to 590000 ms for
                // findParams, which scans for parameters.
                switch (Command.Name)
                {
                    case "setConnectorParams":
                        CanBeAsync = false;
                        _lifeTimeMs = 2900;
                        break;

                    case "getConnectorParams":
                        CanBeAsync = true;
                        _lifeTimeMs = 2900;
                        break;

                    case "connect":
                        CanBeAsync = false;
                        _lifeTimeMs = 1400;
                        break;

                    case "disconnect":
                        CanBeAsync = false;
                        _lifeTimeMs = 1900;
                        break;

                    case "getPortList":
                        CanBeAsync = true;
                        _lifeTimeMs = 5900;
                        break;

                    case "findParams":
                        CanBeAsync = false;
                        _lifeTimeMs = 590000;
                        break;

                    case "stopFindParams":
                        CanBeAsync = false;
                        _lifeTimeMs = 5900;
                        break;

                    case "closeServer":
                        CanBeAsync = false;
                        _lifeTimeMs = 900;
                        break;

                    case "readModel":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "readModification":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "readCoils":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "readInputs":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "readHoldingRegisters":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "readInputRegisters":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "writeCoil":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "writeCoils":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "writeHoldingRegister":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;

                    case "writeHoldingRegisters":
                        CanBeAsync = false;
                        _lifeTimeMs = 9900;
                        break;
                    
                    case "writeDeviceAdress":
                        CanBeAsync = false;
                        _lifeTimeMs = 2900;
                        break;
                    
                    case "lock":
                        CanBeAsync = false;
                        _lifeTimeMs = 1900;
                        break;
                    
                    case "unlock":
                        CanBeAsync = false;
                        _lifeTimeMs = 1900;
                        break;
                    
                    // Names not listed here, such as pingGateway, may skip the lock check and get
                    // 9900 ms.
                    default:
                        CanBeAsync = true;
                        _lifeTimeMs = 9900;
                        break;
                }
            }
            catch
            {
                // Command stays null and the field defaults remain.
                return;
            }
        }
    }
}
