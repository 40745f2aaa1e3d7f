/*
 * Receives HTTP commands and runs them one at a time on a single worker thread. Listen awaits
 * contexts and hands each to a thread-pool task, which records the client address with a timestamp
 * and queues a ClientRequest. The worker built in CreateListener scans that queue under _syncObj:
 * it drops answered entries, answers expired ones with a timeout error, and takes out one request
 * it may run, which it passes to CommandHandler. If the configured URL can't be bound, startup
 * falls back to localhost and exits the process when that fails too.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Configurator.Protocol
{
    internal class HttpCommandListener
    {
        HttpListener _listener;
        Thread _taskThread;
        /// <summary>
        /// The stop flag that both the worker loop and the accept loop check.
        /// </summary>
        private bool _isNeedStop;
        /// <summary>
        /// Filled by pool threads in ProcessRequest and drained by the worker; every access goes
        /// through _syncObj.
        /// </summary>
        private readonly List<ClientRequest> _requests = new List<ClientRequest>();
        private readonly Dictionary<IPAddress, DateTime> _clients = new Dictionary<IPAddress, DateTime>();

        private readonly object _syncObj = new object();
        public HttpCommandListener()
        {
            try
            {
                CreateListener();
                _isNeedStop = false;
                lock (_syncObj)
                {
                    _requests.Clear();
                }
            }
            catch (Exception)
            {
                // A URL that already contains "localhost" gets no fallback and the process exits
                // with code 1. Otherwise the default URL is tried; it is set in memory only, not
                // saved.
                if (Settings.Instance.ServerUrl.Contains("localhost"))
                {
                    Environment.Exit(1);
                }
                else
                {
                    Settings.Instance.ServerUrl = "http://localhost:8084/";
                    try
                    {
                        CreateListener();
                        _isNeedStop = false;
                    }
                    catch (Exception)
                    {
                        Environment.Exit(1);
                    }
                }
            }

            
            // Starts the worker and the accept loop. Listen is async void, so the constructor
            // returns at its first await.
            Listen();
        }

        /// <summary>
        /// Копия списка клиентов: ProcessRequest пишет в него из пула потоков
        /// </summary>
        public IReadOnlyDictionary<IPAddress, DateTime> Clients { get { lock (_syncObj) return new Dictionary<IPAddress, DateTime>(_clients); } }

        public void StopListen()
        {
            _isNeedStop = true;
            // The 500 ms pause gives both loops time to see the flag before the queue is cleared.
            // Join then waits for the command the worker is running.
            Thread.Sleep(500);
            lock (_syncObj)
            {
                // Запросы из очереди закрываются, а не ждут своего таймаута у клиента
                _requests.ForEach(r => r.RequestContext.Response.Abort());
                _requests.Clear();
            }
            
            if (_taskThread != null)
            {
                _taskThread.Join();
            }
        }

        public void ReInit()
        {
            StopListen();
            Thread.Sleep(200);
            // CreateListener reads the newly saved URL. The flag is cleared only afterwards,
            // because CreateListener itself sets it while joining an older worker.
            CreateListener();
            _isNeedStop = false;
            Listen();
        }

        private void CreateListener()
        {
            if (_listener != null)
            {
                _listener.Close();
            }

            // A worker that was never started (its listener failed to start) has nothing to join
            if (_taskThread != null && _taskThread.ThreadState != ThreadState.Unstarted)
            {
                _isNeedStop = true;
                _taskThread.Join();
            }

            // Each pass takes at most one entry, and every branch breaks after RemoveAt, so the
            // loop never walks a shifted list. Each entry is checked in this order: answered,
            // expired, async, then lock owner. An entry held back by another client's lock is
            // skipped. CanBeAsync only skips the lockClient check; dispatched requests still run
            // on this thread one at a time.
            _taskThread = new Thread(() =>
            {
                while (!_isNeedStop)
                {
                    ClientRequest request = null;

                    lock (_syncObj)
                    {
                        for (int i = 0; i < _requests.Count; i++)
                        {
                            if (_requests[i].IsResponseSend) //Если ответ отправлен то удаляем запись
                            {
                                _requests.RemoveAt(i);
                                break;
                            }

                            if (_requests[i].IsLifeTimeEnd())//Если вышло время, то отдаем ошибку и удаляем запись
                            {
                                _requests[i].SendTimeoutError();
                                _requests.RemoveAt(i);
                                break;
                            }

                            if (_requests[i].CanBeAsync == true)//Если команда может выполнятся асинхронно (не требует доступа к modbus)
                                                                //то отдаем ее на обработку
                            {
                                request = _requests[i];
                                _requests.RemoveAt(i);
                                break;
                            }

                            //Тут команды пишущии и читающие данные, если они от клиента отправившего lock то обрабатываем их, иначе ждем окончания lock
                            if (CommandHandler.lockClient.Equals(IPAddress.None) || _requests[i].RequestContext.Request.RemoteEndPoint.Address.Equals(CommandHandler.lockClient))
                            {
                                request = _requests[i];
                                _requests.RemoveAt(i);
                                break;
                            }
                        }
                    }

                    if (request != null)
                    {
                        CommandHandler.AcceptRequest(request);
                    }
                    else
                    {
                        // Sleeps 10 ms when nothing can be taken, so the loop doesn't spin.
                        Thread.Sleep(10);
                    }

                }
            });

            // Start fails on an unusable prefix; the constructor catches that. The worker is
            // created above but not started until Listen runs.
            _listener = new HttpListener();
            _listener.Prefixes.Add(Settings.Instance.ServerUrl);
            _listener.Start();
        }

        private async void Listen()
        {
            if (_taskThread != null)
            {
                _taskThread.Start();
            }
            
            // Цикл служит своему слушателю: после ReInit старый цикл выходит и не трогает новый
            var listener = _listener;
            while (!_isNeedStop && listener == _listener)
            {
                HttpListenerContext context = null;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (HttpListenerException)
                {
                    context = null;
                }
                catch (Exception)
                {
                    context = null;
                }

                if (context != null)
                {
                    // Runs on the pool so the accept loop isn't held up while ClientRequest reads
                    // the body.
                    Task.Factory.StartNew(() =>
                    {
                        ProcessRequest(context);
                    });
                }
                else
                {
                    // After a failed accept, waits 3 s before trying again.
                    Thread.Sleep(3000);
                }
            }

            listener.Close();
        }

        /// <summary>
        /// Обработка полученного запроса 
        /// </summary>
        private void ProcessRequest(HttpListenerContext context)
        {
            IPAddress addr = context.Request.RemoteEndPoint.Address;

            lock (_syncObj)
            {
                // Last-seen time per address, overwritten on each request; Clients returns a copy
                // of it.
                _clients[addr] = DateTime.Now;
                _requests.Add(new ClientRequest(context));
            }
            

            
            
        }
    }
}
