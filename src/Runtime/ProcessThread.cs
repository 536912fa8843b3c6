/*
 * Base class for a process step: it holds an event log, a queue manager and a settings dictionary.
 * It exposes the settings to derived classes and routes their output through them. Log writes go
 * to the EventLog, stamped with the process and thread identifiers read from the settings. Log
 * entries and worker messages do not go to any store: they are raised as events, so they reach
 * only subscribers. SendToQueue registers a queue by name with the queue manager before adding a
 * message to it.
 */
using MIROLIX.Flux.Queues;
using MIROLIX.Flux.Result;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MIROLIX.Flux.Runtime
{
    public abstract class ProcessThread : IDisposable
    {
        #region Miembros privados
        private EventLog _eventLog;
        private IQueueManager _queueManager;
        private IReadOnlyDictionary<string, object> _settingsProcess;
        #endregion

        #region Constructores
        /// <summary>
        /// The settings dictionary is kept by reference, not copied. Every property and log call
        /// below reads it at the time of the call.
        /// </summary>
        protected ProcessThread(EventLog eventLog, IQueueManager queueManager, IReadOnlyDictionary<string, object> settingsProcess)
        {
            _eventLog = eventLog;
            _queueManager = queueManager;
            _settingsProcess = settingsProcess;
        }
        #endregion

        #region Metodos abstractos

        /// <summary>
        /// The message is passed by ref, so an override can replace the caller's message instance
        /// as well as change its contents.
        /// </summary>
        public abstract bool ProcessAction(ref FluxMessage flxmsg);

        #endregion  

        #region Events
        public delegate void EventLogEventHandler(object sender, EventLogEventArgs e);
        public event EventLogEventHandler OnEventLogWrited;
        public delegate void ProcessLogEventHandler(object sender, ProcessLogEventArgs e);
        public event ProcessLogEventHandler OnProcessLogAdded;
        public delegate void ProcessMessageToWorkerEventHandler(object sender, MessageToWorkerEventArgs e);
        public event ProcessMessageToWorkerEventHandler OnMessageToWorker;
        #endregion
 
        /// <summary>
        /// Raises OnMessageToWorker only when a handler is attached; with no subscriber the message
        /// goes nowhere.
        /// </summary>
        protected void SendMessageToWorker(FluxMessage fluxMessage)
        {
            if (OnMessageToWorker != null)
            {
                MessageToWorkerEventArgs e = new MessageToWorkerEventArgs(fluxMessage);
                OnMessageToWorker(this, e);
            }
        }

        protected IReadOnlyDictionary<string, object> Parameters
        {
            get
            {
                // A null "Parameters" value gives null. A non-null value is cast directly, so it
                // must be an IReadOnlyDictionary<string, object> or the cast throws
                // InvalidCastException.
                if (_settingsProcess["Parameters"] != null)
                    return (IReadOnlyDictionary<string, object>)_settingsProcess["Parameters"];
                else
                    return null;
            }
        }

        protected IReadOnlyDictionary<string, object> Settings
        {
            get
            {
                return _settingsProcess;
            }
        }

        protected String IdThread
        {
            get
            {
                // A null settings value yields null rather than an empty string; any other value
                // is converted with ToString. OwnerCode, IdProcess and ProcessName follow the same
                // pattern.
                return _settingsProcess["IdThread"] != null ? _settingsProcess["IdThread"].ToString() : null;
            }
        }

        protected String OwnerCode
        {
            get
            {
                return _settingsProcess["OwnerCode"] != null ? _settingsProcess["OwnerCode"].ToString() : null;
            }
        }

        protected String IdProcess
        {
            get
            {
                return _settingsProcess["IdProcess"] != null ? _settingsProcess["IdProcess"].ToString() : null;
            }
        }

        protected String ProcessName
        {
            get
            {
                return _settingsProcess["ProcessName"] != null ? _settingsProcess["ProcessName"].ToString() : null;
            }
        }

        //enviar mensaje Proceso de WriteLog
        protected Task<string> WriteLog(EventType eventType, string classEvent)
        {
            // IdProcess and ProcessName are converted without a null check, so both settings must
            // hold non-null values here. OwnerCode and IdThread may be null and are passed as
            // null. The returned task comes straight from the EventLog.
            return _eventLog.WriteLog(eventType, classEvent, _settingsProcess["IdProcess"].ToString(), _settingsProcess["ProcessName"].ToString(), _settingsProcess["OwnerCode"] != null ? _settingsProcess["OwnerCode"].ToString() : null, _settingsProcess["IdThread"] != null ? _settingsProcess["IdThread"].ToString() : null);
        }
        protected Task<string> WriteLog(EventType eventType, string classEvent, Exception ex, String textDescription)
        {
            return _eventLog.WriteLog(eventType, classEvent, ex, textDescription, _settingsProcess["IdProcess"].ToString(), _settingsProcess["ProcessName"].ToString(), _settingsProcess["OwnerCode"] != null ? _settingsProcess["OwnerCode"].ToString() : null, _settingsProcess["IdThread"] != null ? _settingsProcess["IdThread"].ToString() : null);
        }
        /// <summary>
        /// This overload is public, unlike the other two. It adds keyword and event-parameter
        /// dictionaries, which SendToQueue uses to attach its copy of the settings.
        /// </summary>
        public Task<string> WriteLog(EventType eventType, string classEvent, Exception ex, String textDescription, Dictionary<String, object> keyWords, Dictionary<String, object> paramsEvent)
        {
            return _eventLog.WriteLog(eventType, classEvent, ex, textDescription, keyWords, paramsEvent, _settingsProcess["IdProcess"].ToString(), _settingsProcess["ProcessName"].ToString(), _settingsProcess["OwnerCode"] != null ? _settingsProcess["OwnerCode"].ToString() : null, _settingsProcess["IdThread"] != null ? _settingsProcess["IdThread"].ToString() : null);
        }

        /// <summary>
        /// Each AddLogEntry overload funnels into the four-argument form, filling the missing
        /// exception or key/value list with null.
        /// </summary>
        protected void AddLogEntry(ProcessLogEntryType entryType)
        {
            AddLogEntry(entryType, null, null);
        }
        protected void AddLogEntry(ProcessLogEntryType entryType, Exception ex)
        {
            AddLogEntry(entryType, ex, null);
        }
        protected void AddLogEntry(ProcessLogEntryType entryType, params object[] keysAndValues)
        {
            AddLogEntry(entryType, null, keysAndValues);
        }

        /// <summary>
        /// keysAndValues alternates names and values, as SendToQueue passes "Time", milliseconds,
        /// "QueueName", name. The entry is stamped with IdThread and handed to OnProcessLogAdded
        /// subscribers; without one it is built and dropped.
        /// </summary>
        protected void AddLogEntry(ProcessLogEntryType entryType, Exception ex, params object[] keysAndValues)
        {
            var processLogEntry = ProcessLogEntry.NewEntry(IdThread, entryType, ex, keysAndValues);
            ProcessLogEventArgs e = new ProcessLogEventArgs(processLogEntry);
            OnProcessLogAdded?.Invoke(this, e);
        }
        #region Enviar y Recibir mensaje a queue        
        /// <summary>
        /// Returns the queue registration result on failure, otherwise the AddMessage result, or a
        /// failure holding the exception AddMessage threw; an empty or null queue name or a null
        /// message returns the initial result untouched.
        /// </summary>
        public virtual FluxResult SendToQueue(string queueName, FluxMessage flxmsg)
        {
            FluxResult result = new FluxResult("SendToQueue()");

            //Creacion de los parametros de escritura
            // A copy of the process settings, passed as event parameters when the add fails.
            Dictionary<string, object> settings = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> range in _settingsProcess)
                settings.Add(range.Key, range.Value);

            if (queueName != null && queueName != String.Empty)
            {
                // The queue is registered with the manager on every send, and that happens before
                // the Queues indexer looks it up below. A registration error is logged and
                // returned before the message is touched.
                result = _queueManager.AddQueue(queueName);
                if (result.HasError)
                {
                    // The task returned by WriteLog is not awaited, so the method goes on without
                    // waiting for the log write.
                    WriteLog(EventType.Error, "RunProcess.LoadQueues()", result.Exception, String.Format("Problema cargando cola {0}", queueName));
                    return result;
                }

                if (queueName != null)
                {
                    if (flxmsg != null)
                    {
                        var stopWatch = new Stopwatch();
                        try
                        {
                            stopWatch.Reset();
                            stopWatch.Start();
                            // Only the AddMessage call is timed. For example, a 12 ms add logs
                            // "Time", 12 together with the queue name.
                            result = _queueManager.Queues[queueName].AddMessage(flxmsg);
                            stopWatch.Stop();
                            // The entry is added even on success, with result.Exception passed as
                            // given, which may be null.
                            AddLogEntry(ProcessLogEntryType.AddMessage, result.Exception,  "Time", stopWatch.ElapsedMilliseconds, "QueueName", queueName );
                            if (result.HasError)
                            {
                                WriteLog(EventType.Error, "RunProcess().AddMessage()", result.Exception, String.Format("Error agregando mensaje a OutputQueue: {0}", queueName), null, settings);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The stopwatch is stopped if the exception broke off timing, so the
                            // logged time covers the span up to the throw.
                            if (stopWatch.IsRunning) stopWatch.Stop();
                            // The exception is wrapped in a new failed result instead of
                            // propagating. Callers see the error only through the returned
                            // FluxResult.
                            result = new FluxResult("SendToQueue()", ex);
                            AddLogEntry(ProcessLogEntryType.ErrorAddMessage, ex, "Time", stopWatch.ElapsedMilliseconds, "QueueName", queueName);
                            WriteLog(EventType.Error, "RunProcess().AddMessage()", ex, String.Format("Error agregando mensaje a OutputQueue: {0}", queueName), null, settings);
                        }
                    }
                }
            }
            return result;
        }

        #endregion Enviar y Recibir mensaje


        #region IDisposable Support
        /// <summary>
        /// Set on the first Dispose call so repeated calls do nothing.
        /// </summary>
        private bool disposedValue = false; // Para detectar llamadas redundantes

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // No cambie este código. Coloque el código de limpieza en Dispose(bool disposing) antes.
            Dispose(true);
            // Tells the garbage collector not to run a finalizer for this instance once Dispose
            // has run.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
