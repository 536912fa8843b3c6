/*
 * Hosts scheduled processing threads: a Process pairs a ProcessThread instance with a Schedule
 * whose ticks run ExecutionSchedule and RunProcess, which read an input queue, run ProcessAction,
 * then delete the message and route it by output conditions or copy it to an error queue. The
 * constructor loads and applies worker settings and builds the EventLog; Start loads enabled
 * thread settings through SetConfigNewProcess, starts the report timer and a thread that opens a
 * TCP server. Steps are recorded in a worker log and per-IdThread logs, which ReportStatusWorker
 * turns into counts, times and health ratios. CheckUpdateThreadSettings reconciles running
 * processes with changed settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using System.Net.Sockets;
using System.Threading;

using MIROLIX.Flux.Net;
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Stats;
using MIROLIX.Flux.Result;
using MIROLIX.Flux.Queues;
using System.Threading.Tasks;

namespace MIROLIX.Flux.Runtime
{
    /// <summary>
    /// State lives in dictionaries keyed by IdThread, and Start, CheckUpdateThreadSettings, Stop,
    /// schedule callbacks and the TCP handler all read and change them. The report timer is a
    /// System.Timers.Timer, so its callback runs on a pool thread. The only locks in this class are
    /// the two taken in ReportStatusWorker while it copies the logs.
    /// </summary>
    public class WorkerManager
    {
        #region [EventHandler]

        #region [Object Events]
        /// <summary>
        /// Raised again from the EventLog's own OnEventLogWrited, with this manager as sender, so
        /// subscribers see every event log write without holding the EventLog.
        /// </summary>
        public delegate void EventLogEventHandler(object sender, EventLogEventArgs e);
        public event EventLogEventHandler OnEventLogWrited;

        /// <summary>
        /// Raised by AddProcessLogEntry after the entry is stored. That covers entries made here
        /// and entries forwarded from process instances, and it runs synchronously on whichever
        /// thread logged the entry.
        /// </summary>
        public delegate void ProcessLogEventHandler(object sender, ProcessLogEventArgs e);
        public event ProcessLogEventHandler OnProcessLogAdded;

        /// <summary>
        /// Raised at the end of a successful Start, after the background thread has been launched
        /// and before Start returns true.
        /// </summary>
        public delegate void OnStartEventHandler(object sender, EventArgs e);
        public event OnStartEventHandler OnStart;

        /// <summary>
        /// Raised only when CheckUpdateThreadSettings finishes its reconciliation without an
        /// exception. A call rejected by the reentry guard does not raise it, and neither does one
        /// that fails.
        /// </summary>
        public delegate void OnProcessConfigChangeEventHandler(object sender, EventArgs e);
        public event OnProcessConfigChangeEventHandler OnProcessConfigChange;

        /// <summary>
        /// Forwarded from each loaded ProcessThread instance with the instance itself as sender,
        /// unlike the event log forwarding, which passes this manager.
        /// </summary>
        public delegate void ProcessMessageToWorkerEventHandler(object sender, MessageToWorkerEventArgs e);
        public event ProcessMessageToWorkerEventHandler OnMessageToWorker;
        #endregion

        #endregion

        #region [Properties]

        /// <summary>
        /// Parsed from the stored text on every read. A value that is not a
        /// WorkerSettingsSourceMode member name makes Enum.Parse throw, so SetWorkerSettings
        /// normalizes the entry to the enum name first.
        /// </summary>
        private WorkerSettingsSourceMode SourceMode
        {
            get { return (WorkerSettingsSourceMode)System.Enum.Parse(typeof(WorkerSettingsSourceMode), _configManager.WorkerSettings[WorkerSettingsParametersName.SettingsSourceMode.ToString()].ToString()); }
        }

        /// <summary>
        /// Read on each repository report in ReportStatusWorker, so a changed StatsReportMode
        /// applies from the next report without a restart. Enum.Parse throws if the stored text is
        /// not a member name.
        /// </summary>
        private WorkerStatsReportMode ReportMode
        {
            get { return (WorkerStatsReportMode)System.Enum.Parse(typeof(WorkerStatsReportMode), _configManager.WorkerSettings[WorkerSettingsParametersName.StatsReportMode.ToString()].ToString()); }
        }

        /// <summary>
        /// Returns the current field as a read-only view, not a copy. Start replaces the
        /// dictionary, so a reference taken before Start keeps pointing at the old, discarded one.
        /// </summary>
        public IReadOnlyDictionary<string, Process> ProcessThreadList
        {
            get
            {
                return (_threadsList);
            }
        }

        /// <summary>
        /// Same live view as ProcessThreadList. Entries are ProcessLog objects that keep receiving
        /// entries from AddProcessLogEntry while a caller reads them.
        /// </summary>
        public IReadOnlyDictionary<string, ProcessLog> ProcessLogList
        {
            get
            {
                return (_threadLogsList);
            }
        }

        /// <summary>
        /// Exposes the config manager's dictionary. To change values, replace it through
        /// AssignWorkerSettings or a ChangeSettings request, then call SetWorkerSettings or
        /// CheckUpdateWorkerSettings to apply them.
        /// </summary>
        public IReadOnlyDictionary<string, object> WorkerSettings
        {
            get
            {
                return (_configManager.WorkerSettings);
            }
        }

        /// <summary>
        /// Background thread created by Start to run RunWorker. Stop aborts it only while it is
        /// alive and in the Running state.
        /// </summary>
        private System.Threading.Thread _thread;

        /// <summary>
        /// Capacity for the worker-wide ProcessLog. It starts at 1000, can be changed by the
        /// ProcessLogListCapacity setting, and is used by the constructor and by each Start when
        /// the worker log is rebuilt. Per-thread logs use a fixed 1000 instead.
        /// </summary>
        private int _workerProcessLogListCapacity;

        /// <summary>
        /// Set once in the constructor by SetEventLogStorageType and handed to the EventLog. Later
        /// changes to the setting are normalized by SetWorkerSettings but do not reach this field.
        /// </summary>
        private EventLogStorageType _eventLogStorageType;

        /// <summary>
        /// Shared with every process instance through the constructor argument list, so queues
        /// registered here by name are the ones instances and RunProcess look up in Queues.
        /// </summary>
        private IQueueManager _queueManager;

        /// <summary>
        /// Running processes keyed by IdThread. A process whose instance failed to build still
        /// stays here with IsLoaded false, so it counts as existing during reconciliation.
        /// </summary>
        private Dictionary<string, Process> _threadsList;

        /// <summary>
        /// Per-thread logs keyed by IdThread. AddProcessLogEntry appends to one of these only when
        /// the entry's IdThread is non-null and already a key here.
        /// </summary>
        private Dictionary<string, ProcessLog> _threadLogsList;

        /// <summary>
        /// Worker-wide log that receives every entry passed to AddProcessLogEntry, including those
        /// with a null IdThread, such as report, config update and remote enqueue entries.
        /// </summary>
        private ProcessLog _workerProcessLogList;

        private EventLog _eventLog;

        private IConfigManager _configManager;

        private StatsManager _statsManager;

        /// <summary>
        /// Port last read by RestartTcpServer. Null means no Port setting was present, and the
        /// parameterless TCPServer constructor is used.
        /// </summary>
        private int? portInput;

        /// <summary>
        /// Created in the constructor, but its Elapsed handler is attached only in Start, so ticks
        /// before Start do nothing.
        /// </summary>
        protected System.Timers.Timer timerReport { get; set; }

        /// <summary>
        /// Reentry flag for CheckUpdateThreadSettings. A call made while another is running returns
        /// false at once, and the finally block clears the flag even when the update throws.
        /// </summary>
        private bool IsConfigSettings { get; set; }

        private bool IsReportingStatus { get; set; }

        /// <summary>
        /// Milliseconds between repository reports. The constructor sets 15000, the
        /// ReportStatusInterval setting can override it, and zero disables the timer.
        /// </summary>
        private long ReportStatusInterval { get; set; }

        #endregion

        /// <summary>
        /// Actualiza el intervalo de tiempo entre cada envío de estadísticas a los repositorios correspondientes y la frecuencia de actualización de las configuraciones
        /// </summary>
        /// <param name="interval"></param>
        private void SetReportStatusInterval(long interval)
        {
            // The value is stored before the timer changes, so Start's later call reapplies
            // whatever was last set. Zero only disables the timer. Any other value becomes the
            // Interval, and the timer starts if it was stopped. For example, 30000 gives a report
            // every 30 seconds. System.Timers.Timer rejects an interval at or below zero, so a
            // negative value throws from this assignment.
            ReportStatusInterval = interval;
            if (interval == 0)
            {
                timerReport.Enabled = false;
            }
            else
            {
                timerReport.Interval = interval;
                if (!timerReport.Enabled)
                    timerReport.Start();
            }
        }

        /// <summary>
        /// Establecer las configuraciones del WokerManager que hayan sido cargadas previamente en _configManager.
        /// <para>usar _configManager.WorkerSettings para modificar la configuración y después llamar a este método para aplicar.</para>
        /// </summary>
        public void SetWorkerSettings()
        {
            // Walks every member of WorkerSettingsParametersName rather than the dictionary's
            // keys. Extra keys in the settings are therefore ignored, and a member with no key
            // leaves current state untouched. Members without a case in the switch are skipped.
            var names = Enum.GetValues(typeof(WorkerSettingsParametersName)).Cast<WorkerSettingsParametersName>();

            foreach (WorkerSettingsParametersName name in names)
            {
                // A null settings dictionary turns the whole method into a no-op, because this
                // guard is checked for each member.
                if(_configManager.WorkerSettings != null && _configManager.WorkerSettings.ContainsKey(name.ToString()))
                {
                    switch (name)
                    {
                        // TryParse must succeed before the value is used. Text such as "yes"
                        // leaves IsRecordable as it was. During the constructor's first call
                        // _eventLog is still null, so the constructor passes the recordable flag
                        // straight to the EventLog instead.
                        case WorkerSettingsParametersName.EventLogRecordable:
                            bool recordable = true;
                            if (_configManager.WorkerSettings[name.ToString()] != null && bool.TryParse(_configManager.WorkerSettings[name.ToString()].ToString(), out recordable))
                            {
                                if (_eventLog != null)
                                    _eventLog.IsRecordable = recordable ? (short)1 : (short)0;
                            }
                            break;

                        // A restart happens only when a server already exists and the configured
                        // text differs from its IP. In the constructor tcpServer is null, so
                        // nothing restarts. RestartTcpServer builds the new server from the Port
                        // setting.
                        case WorkerSettingsParametersName.IP:
                            string currentIP = null;
                            if (tcpServer != null)
                                currentIP = tcpServer.IP;

                            if (currentIP != null &&
                                _configManager.WorkerSettings[name.ToString()] != null
                                &&
                                _configManager.WorkerSettings[name.ToString()].ToString() != currentIP)
                            {
                                //IP
                                if (tcpServer != null)
                                    RestartTcpServer().Wait();
                            }
                            break;
                        case WorkerSettingsParametersName.Port:
                            int currentPort = 0;
                            if (tcpServer != null)
                                currentPort = tcpServer.Port;

                            // The value must parse as an int and differ as text from the running
                            // port. Example: with the server on 9000, "9001" restarts it, while
                            // "9000" and "abc" do not. When no server exists, currentPort stays 0,
                            // and the inner null check prevents a restart.
                            if ((_configManager.WorkerSettings[name.ToString()] != null && int.TryParse(_configManager.WorkerSettings[name.ToString()].ToString(), out _)) && ((currentPort != 0 && _configManager.WorkerSettings[name.ToString()] == null) || (_configManager.WorkerSettings[name.ToString()] != null && _configManager.WorkerSettings[name.ToString()].ToString() != currentPort.ToString())))
                            {
                                //Puerto
                                if (tcpServer != null)
                                    RestartTcpServer().Wait();
                            }
                            break;
                        case WorkerSettingsParametersName.ProcessLogListCapacity:
                            // A parsed capacity is written back as an int, so later reads see a
                            // number instead of text. It takes effect only where a worker
                            // ProcessLog is built, which is the constructor and each Start. If
                            // TryParse fails, nothing changes.
                            int capacity = 1000;
                            if (_configManager.WorkerSettings[name.ToString()] != null && int.TryParse(_configManager.WorkerSettings[name.ToString()].ToString(), out capacity))
                            {
                                _configManager.WorkerSettings[name.ToString()] = capacity;
                                _workerProcessLogListCapacity = capacity;
                            }
                            break;
                        case WorkerSettingsParametersName.ReportStatusInterval:
                            // A parsed value goes straight to SetReportStatusInterval. "0" stops
                            // the timer, and "60000" gives one report a minute. Unparsable text
                            // leaves the timer as it was.
                            long interval = 0;
                            if (_configManager.WorkerSettings[name.ToString()] != null && long.TryParse(_configManager.WorkerSettings[name.ToString()].ToString(), out interval))
                            {
                                SetReportStatusInterval(interval);
                            }
                            break;
                        case WorkerSettingsParametersName.StorageDataType:
                            // Normalizes a valid value to its enum name. An invalid value is left
                            // as it is, and the constructor's SetStorageDataType then throws on it
                            // through Enum.Parse.
                            StorageDataType storageDataType = StorageDataType.xml;
                            if (_configManager.WorkerSettings[name.ToString()] != null && Enum.TryParse<StorageDataType>(_configManager.WorkerSettings[name.ToString()].ToString(), out storageDataType))
                                _configManager.WorkerSettings[name.ToString()] = storageDataType.ToString();
                            break;
                        // A null value keeps the previous environment text, which is still pushed
                        // to the EventLog when one exists. That way the EventLog stays in step
                        // after a reload.
                        case WorkerSettingsParametersName.EnviromentEvent:
                            if (_configManager.WorkerSettings[name.ToString()] != null)
                                _enviromentEvent = (_configManager.WorkerSettings[name.ToString()]).ToString();
                            if (_eventLog != null)
                                _eventLog.EnviromentEvent = _enviromentEvent;
                            break;

                        case WorkerSettingsParametersName.EventLogStorageType:
                            // Only normalizes the stored text. The EventLog's storage type is
                            // fixed when the EventLog is constructed.
                            EventLogStorageType eventLogStorageType = EventLogStorageType.Database;
                            if (_configManager.WorkerSettings[name.ToString()] != null && Enum.TryParse<EventLogStorageType>(_configManager.WorkerSettings[name.ToString()].ToString(), out eventLogStorageType))
                                _configManager.WorkerSettings[name.ToString()] = eventLogStorageType.ToString();
                            break;
                        // The solution name is carried only into worker stats reports. A null
                        // value keeps the previous name.
                        case WorkerSettingsParametersName.SolutionName:
                            if (_configManager.WorkerSettings[name.ToString()] != null)
                            {
                                _solutionName = _configManager.WorkerSettings[name.ToString()].ToString();
                            }
                            break;
                        case WorkerSettingsParametersName.SettingsSourceMode:
                            // Normalizing to the enum name keeps the SourceMode property's
                            // Enum.Parse from failing on case variants that TryParse has already
                            // accepted.
                            WorkerSettingsSourceMode sourceMode = WorkerSettingsSourceMode.Database;
                            if (_configManager.WorkerSettings[name.ToString()] != null && Enum.TryParse<WorkerSettingsSourceMode>(_configManager.WorkerSettings[name.ToString()].ToString(), out sourceMode))
                                _configManager.WorkerSettings[name.ToString()] = sourceMode.ToString();
                            break;
                        case WorkerSettingsParametersName.StatsReportMode:
                            // Normalized for the same reason as SettingsSourceMode. The ReportMode
                            // property re-parses this text on every report.
                            WorkerStatsReportMode reportMode = WorkerStatsReportMode.Database;
                            if (_configManager.WorkerSettings[name.ToString()] != null && Enum.TryParse<WorkerStatsReportMode>(_configManager.WorkerSettings[name.ToString()].ToString(), out reportMode))
                                _configManager.WorkerSettings[name.ToString()] = reportMode.ToString();
                            break;
                    }
                }
                
            }

        }

        /// <summary>
        /// The order of steps matters here. The timer must exist before SetWorkerSettings, because
        /// the interval case touches it. The worker log is built after settings are applied, so the
        /// configured capacity is used. The Set* defaults must be written before the EventLog is
        /// constructed, because it takes their fields. _eventLog is null during the first
        /// SetWorkerSettings, so the EventLog cases skip it there.
        /// </summary>
        public WorkerManager(
            WorkerMode workerMode,
            int instanceNumber,
            string workerId,
            string workerName,
            Dictionary<string, object> initialWorkerSettings,
            IDatabaseAccess dbGeneralAccess,
            IQueueManager queueMng,
            IConfigManager cnfgManager)
        {
            this.WorkerMode = workerMode;
            _instanceNumber = instanceNumber;
            _workerId = workerId;
            _workerName = workerName;
            _serverName = System.Environment.MachineName;
            _solutionName = null;
            // Default interval. When the settings carry no ReportStatusInterval, the timer is not
            // started here but by Start, which reapplies this value.
            ReportStatusInterval = 15000;
            _workerProcessLogListCapacity = 1000;

            timerReport = new System.Timers.Timer();

            _queueManager = queueMng;
            _configManager = cnfgManager;
            _configManager.ServerName = System.Environment.MachineName;
            _configManager.SolutionName = null;

            // The caller's initial settings are loaded into the config manager before anything
            // reads WorkerSettings. SetWorkerSettings and the Set* helpers below all index that
            // dictionary.
            _configManager.LoadNamedWorkerSettings(initialWorkerSettings);
            SetWorkerSettings();

            _workerProcessLogList = new ProcessLog(_workerProcessLogListCapacity);
            _statsManager = new StatsManager(dbGeneralAccess);
            _threadLogsList = new Dictionary<string, ProcessLog>();
            _threadsList = new Dictionary<string, Process>();
            

            // Each helper writes a default back into the settings when the entry is null (xml,
            // Database, "test"). Otherwise it parses the stored value, so invalid enum text throws
            // out of the constructor.
            SetStorageDataType();
            SetEventLogStorageType();
            SetEnviromentEvent();
           
            try
            {
                // The recordable flag is converted with Core.ToBoolean here, because
                // SetWorkerSettings could not reach the EventLog yet. The handler attached next
                // re-raises writes as this manager's OnEventLogWrited.
                _eventLog = new EventLog(workerId, _instanceNumber, workerName, null, null, null, System.Environment.MachineName, null, null, null, 0, _eventLogStorageType, _storageDataType, "", dbGeneralAccess,
                        _configManager.CurrentFolder(), Core.ToBoolean(_configManager.WorkerSettings[WorkerSettingsParametersName.EventLogRecordable.ToString()]) ? (short)1 : (short)0,
                        _enviromentEvent,
                        "FluxEventLog", "spflux_eventlog_insert", false);
                _eventLog.OnEventLogWrited += _eventLog_OnEventLogWrited;
            }
            catch (Exception ex)
            {
                // Any failure building the EventLog is rethrown with the original exception as
                // InnerException, so the manager is never returned without an event log.
                throw new System.Exception("No fue posible instanciar el controlador de Eventos.", ex);
            }
        }

        /// <summary>
        /// Every entry goes to the worker log. An entry goes to a thread log only when its IdThread
        /// is registered, so entries for removed or unknown threads, or with a null IdThread,
        /// appear only in the worker log. OnProcessLogAdded is then raised synchronously on the
        /// caller's thread.
        /// </summary>
        private void AddProcessLogEntry(ProcessLogEntry processLogEntry)
        {
            _workerProcessLogList.Add(processLogEntry);
            if (processLogEntry.IdThread != null && _threadLogsList.ContainsKey(processLogEntry.IdThread))
            {
                _threadLogsList[processLogEntry.IdThread].Add(processLogEntry);
            }
            ProcessLogEventArgs eventArgs = new ProcessLogEventArgs(processLogEntry);
            if (OnProcessLogAdded != null)
                OnProcessLogAdded(this, eventArgs);
        }

        /// <summary>
        /// Re-raises the EventLog's event with this manager as sender. Nothing happens when no
        /// subscriber is attached.
        /// </summary>
        private void _eventLog_OnEventLogWrited(object sender, EventLogEventArgs e)
        {
            if (OnEventLogWrited != null)
                OnEventLogWrited(this, e);
        }

        //Hilos que están escuchando
        System.Threading.AutoResetEvent connectionWaitHandle = new System.Threading.AutoResetEvent(false);

        //Listener para el llamado externo
        TCPServer tcpServer = null;



        #region [FluxBase]
        /// <summary>
        /// Proporciona operaciones de control y ejecución del Worker
        /// </summary>

        #region [Properties]
        /// <summary>
        /// Tipo del Worker: <para>Windows: Individual o Servicio de Windows</para><para>WeB   : Sobre Azure</para><para>Cloud: Sobre AWS</para>
        /// </summary>
        public WorkerMode WorkerMode { get; set; }

        /// <summary>
        /// Número de instancia para el Worker, esto es importante cuando se ejecuten muchos Workers, el valor que le asignemos a este valor se colocará en los logs de manera que podamos terner la información ordenada
        /// </summary>
        protected int InstanceNumber { get { return _instanceNumber; } }

        /// <summary>
        /// The instance number is passed to the EventLog and to both stats reports, where it tells
        /// apart several workers that share a name.
        /// </summary>
        private int _instanceNumber {get; set;}
        private string _workerId { get; set; }
        private string _workerName { get; set; }
        /// <summary>
        /// Set to the machine name in the constructor and passed with worker stats reports.
        /// </summary>
        private string _serverName { get; set; }
        private string _solutionName { get; set; }

        #endregion

        #region [Private SubRuntimes]

        private StorageDataType _storageDataType;
        /// <summary>
        /// A null entry becomes xml, written back as the enum value rather than text. A later
        /// SetWorkerSettings call turns it into the name string. Non-null text must be a
        /// StorageDataType member name, or Enum.Parse throws.
        /// </summary>
        private void SetStorageDataType()
        {
            if (_configManager.WorkerSettings[WorkerSettingsParametersName.StorageDataType.ToString()] == null)
            {
                _storageDataType = StorageDataType.xml;
                _configManager.WorkerSettings[WorkerSettingsParametersName.StorageDataType.ToString()] = _storageDataType;
            }
            else
            {
                _storageDataType = (StorageDataType)System.Enum.Parse(typeof(StorageDataType), _configManager.WorkerSettings[WorkerSettingsParametersName.StorageDataType.ToString()].ToString());
            }
        }

        /// <summary>
        /// Same pattern, with Database as the default for a null entry. The result is read only by
        /// the EventLog constructor.
        /// </summary>
        private void SetEventLogStorageType()
        {
            if (_configManager.WorkerSettings[WorkerSettingsParametersName.EventLogStorageType.ToString()] == null)
            {
                _eventLogStorageType = EventLogStorageType.Database;
                _configManager.WorkerSettings[WorkerSettingsParametersName.EventLogStorageType.ToString()] = _eventLogStorageType;
            }
            else
            {
                _eventLogStorageType = (EventLogStorageType)System.Enum.Parse(typeof(EventLogStorageType), _configManager.WorkerSettings[WorkerSettingsParametersName.EventLogStorageType.ToString()].ToString());
            }
        }

        private String _enviromentEvent;

        /// <summary>
        /// A null entry gets "test", which is also written back so later reads and
        /// SetWorkerSettings see it. Any other value is used through ToString.
        /// </summary>
        private void SetEnviromentEvent()
        {
            if (_configManager.WorkerSettings[WorkerSettingsParametersName.EnviromentEvent.ToString()] == null)
            {
                _enviromentEvent = "test";
                _configManager.WorkerSettings[WorkerSettingsParametersName.EnviromentEvent.ToString()] = _enviromentEvent;
            }
            else
            {
                _enviromentEvent = _configManager.WorkerSettings[WorkerSettingsParametersName.EnviromentEvent.ToString()].ToString();
            }
        }


        #endregion

        #endregion


        #region [Configuration]

        /// <summary>
        /// Reloads worker settings from their source, then applies them. A load error is logged but
        /// does not stop SetWorkerSettings from applying what the dictionary now holds. The method
        /// returns true when SetWorkerSettings completed, and false when it threw or when anything
        /// in the outer block failed. The textSource argument only tags the log entries.
        /// </summary>
        public bool CheckUpdateWorkerSettings(string textSource)
        {
            bool res = false;

            try
            {
                _configManager.LoadWorkerSettings();
                if (_configManager.Result.HasError)
                {
                    //Incluir log de error:
                    _eventLog.WriteLog(EventType.Error, "WorkerSettings.Load(" + _configManager.WorkerSettings[WorkerSettingsParametersName.SettingsSourceMode.ToString()].ToString() + ")." + textSource, _configManager.Result.Exception);
                }
                try
                {
                    SetWorkerSettings();
                    res = true;
                }
                catch (System.Exception ex)
                {
                    //Incluir log de error:
                    _eventLog.WriteLog(EventType.Error, "WorkerSettings.SetWorkerSettings(" + _configManager.WorkerSettings[WorkerSettingsParametersName.SettingsSourceMode.ToString()].ToString() + ")." + textSource, ex);
                }
            }
            catch (System.Exception ex)
            {
                //Incluir log de error:
                _eventLog.WriteLog(EventType.Error, "WorkerSettings.CheckDatabaseWorkerSettings()." + textSource, ex);
            }

            return res;
        }

        /// <summary>
        /// Inicia la ejecución del Worker cargando los hilos configurados
        /// </summary>
        public bool Start()
        {

            // The Elapsed handler is attached here rather than in the constructor, so repository
            // reports begin only once the worker has started.
            timerReport.Elapsed += TimerReport_Elapsed;
            // Reapplies the stored interval, which is 15000 unless settings changed it. A zero
            // interval keeps the timer off.
            SetReportStatusInterval(ReportStatusInterval);

            // Start rebuilds from nothing. Both process dictionaries and the queue manager's queue
            // set are replaced by empty ones before any thread settings are loaded.
            _threadsList = new Dictionary<string, Process>();
            _threadLogsList = new Dictionary<string, ProcessLog>();
            _queueManager.Queues = new Dictionary<string, IQueue>();

            bool response = false;
            _eventLog.WriteLog(EventType.Info, "Worker.Start()");
            // res starts without an error. It is replaced by the config manager's Result only when
            // thread settings are loaded from the source below.
            FluxResult res = new FluxResult(GetCurrentMethod());
            try
            {
                //Actualizar valores desde la base de datos
                CheckUpdateWorkerSettings("Starting()");

                // A fresh worker log drops entries recorded before this Start.
                _workerProcessLogList = new ProcessLog(_workerProcessLogListCapacity);

                Dictionary<string, Dictionary<string, object>> dicsThreadParameters = new Dictionary<string, Dictionary<string, object>>();
                // Thread settings already held by the config manager, for example from
                // AssignThreadSettings or a ChangeSettings request, are used as they are. Only a
                // null or empty collection triggers a load from the source.
                if (_configManager.ThreadSettings == null || _configManager.ThreadSettings.Count < 1)
                {
                    dicsThreadParameters = _configManager.LoadThreadSettings();
                    res = _configManager.Result;
                }
                else
                {
                    dicsThreadParameters = _configManager.ThreadSettings;
                }
                // A load error is only logged. Start still launches the background thread and
                // returns true, with no processes loaded.
                if (!res.HasError)
                {
                    Process process = null;

                    /****************** cargar los parámetros - Read All in current folder *******************/
                    if (dicsThreadParameters != null && dicsThreadParameters.Count > 0)
                    {
                        _eventLog.WriteLog(EventType.Trace, "ThreadSettings.Load()", null, string.Format("Cargando: {0} hilos", dicsThreadParameters.Count));
                        foreach (KeyValuePair<string, Dictionary<string, object>> dic in dicsThreadParameters)
                        {
                            // Null entries and entries that IsEnabled rejects are skipped. They
                            // get no Process, no queues and no thread log.
                            if (dic.Value != null && IsEnabled(dic.Value))
                            {
                                // IsLoaded starts false. SetConfigNewProcess sets it true only
                                // after the instance has been created without an error.
                                process = new Process();
                                process.IsLoaded = false;

                                SetConfigNewProcess(ref process, dic.Value);
                            }
                        }
                    }
                }
                else
                {
                    _eventLog.WriteLog(EventType.Error, "ThreadSettings.Load()", res.Exception);
                }

                // The thread runs RunWorker, which opens the TCP server. response becomes true as
                // soon as it starts, even when some processes failed to load.
                _thread = new System.Threading.Thread(RunWorker);
                _thread.Start();
                response = true;

                EventArgs ev = new EventArgs();
                if(OnStart != null)
                    OnStart(this, ev);
            }
            catch (System.Exception ex)
            {
                // Any exception here, such as a duplicate IdThread from SetConfigNewProcess, ends
                // Start with false. The report timer has already been started at that point.
                _eventLog.WriteLog(EventType.Error, "Worker.Start()", ex);
            }
            return (response);
        }

        /// <summary>
        /// Only a thread whose settings hold IsDisabled as false is loaded and kept running.
        /// </summary>
        private static bool IsEnabled(Dictionary<string, object> threadSettings)
        {
            // An entry without the IsDisabled key counts as disabled, so it is neither loaded by
            // Start nor kept by CheckUpdateThreadSettings.
            return threadSettings.ContainsKey("IsDisabled") && !Core.ToBoolean(threadSettings["IsDisabled"]);
        }

        /// <summary>
        /// The settings must hold the keys IdThread, InputQueueName, ErrorQueueName,
        /// ParametersDataType and OutputConditionsDataType, even if their values are null, because
        /// the Dictionary indexer throws on a missing key. Settings are copied first. The process
        /// is registered, its queues and parameters are prepared, the instance is built, and
        /// finally the schedule is started.
        /// </summary>
        private void SetConfigNewProcess(ref Process fluxProcess, Dictionary<string, object> dic)
        {
            FluxResult queueResult = null;

            // The process works on its own copy, so later replacement of the config manager's
            // dictionaries does not change a running process.
            fluxProcess.Settings = new Dictionary<string, object>(dic);

            _eventLog.WriteLog(EventType.Trace, "ThreadSettings.Load()", null, "Lista de parámetros", null, fluxProcess.Settings);

            // Registration happens before the instance is built, so a process that fails to load
            // still occupies its IdThread. Dictionary.Add throws on a duplicate IdThread, and that
            // exception leaves this method for the caller's catch.
            _threadsList.Add(dic["IdThread"].ToString(), fluxProcess);
            // A thread removed and added back again starts a new log.
            _threadLogsList[dic["IdThread"].ToString()] = new ProcessLog(1000);

            // A queue that fails to register is logged, and loading goes on. RunProcess later
            // indexes Queues by this name, which fails there if registration did not happen.
            if (fluxProcess.Settings["InputQueueName"] != null)
            {
                queueResult = _queueManager.AddQueue(fluxProcess.Settings["InputQueueName"].ToString());
                if (queueResult.HasError)
                {
                    _eventLog.WriteLog(EventType.Error, "ThreadSettings.LoadQueues()", queueResult.Exception, string.Format("Problema cargando cola {0}", fluxProcess.Settings["InputQueueName"].ToString()));
                }
            }
            if (fluxProcess.Settings["ErrorQueueName"] != null)
            {
                queueResult = _queueManager.AddQueue(fluxProcess.Settings["ErrorQueueName"].ToString());
                if (queueResult.HasError)
                {
                    _eventLog.WriteLog(EventType.Error, "ThreadSettings.LoadQueues()", queueResult.Exception, string.Format("Problema cargando cola {0}", fluxProcess.Settings["ErrorQueueName"].ToString()));
                }
            }

            // Parameters is replaced by the dictionary parsed from ParametersJSONData or
            // ParametersXMLData, or by null when the type matches neither. Exceptions from that
            // parsing are not caught here.
            if (!fluxProcess.Settings.ContainsKey("Parameters"))
                fluxProcess.Settings.Add("Parameters", null);

            fluxProcess.Settings["Parameters"] = SetProcessParameters(fluxProcess.Settings);

            // The type text is tested with Contains, json before xml. For example, "json" reads
            // OutputConditionsJSON and "xml" reads OutputConditionsXML, while any other text keeps
            // the empty list from NewListOutputConditions. A parse error is logged and leaves that
            // empty list in place.
            if (fluxProcess.Settings["OutputConditionsDataType"] != null)
            {
                List<KeyValuePair<string, List<OutputCondition>>> outputConditions = Outputs.NewListOutputConditions();
                try
                {
                    if (fluxProcess.Settings["OutputConditionsDataType"].ToString().Contains(StorageDataType.json.ToString()) && fluxProcess.Settings.ContainsKey("OutputConditionsJSON") && fluxProcess.Settings["OutputConditionsJSON"] != null)
                    {
                        outputConditions = Outputs.DeserializeOutputConditionsFromJSON(fluxProcess.Settings["OutputConditionsJSON"].ToString());
                    }
                    else
                    {
                        if (fluxProcess.Settings["OutputConditionsDataType"].ToString().Contains(StorageDataType.xml.ToString()) && fluxProcess.Settings.ContainsKey("OutputConditionsXML") && fluxProcess.Settings["OutputConditionsXML"] != null)
                        {
                            outputConditions = Outputs.DeserializeOutputConditionsFromXML(fluxProcess.Settings["OutputConditionsXML"].ToString());
                        }
                    }
                    if (outputConditions != null)
                    {
                        // Each condition key names a target queue, so every target is registered
                        // up front. RunProcess can then find it in Queues when a message matches.
                        foreach (KeyValuePair<string, List<OutputCondition>> oc in outputConditions)
                        {
                            queueResult = _queueManager.AddQueue(oc.Key);
                            if (queueResult.HasError)
                            {
                                _eventLog.WriteLog(EventType.Error, "ThreadSettings.LoadQueues()", queueResult.Exception, string.Format("Problema cargando cola {0}", oc.Key));
                            }
                        }
                    }
                }
                catch (System.Exception excOutputConditions)
                {
                    _eventLog.WriteLog(EventType.Error, "ThreadSettings.LoadOutputConditions()", excOutputConditions);
                }
                // Add throws if the source settings already contain an OutputConditions key. The
                // stored value is the parsed list, which RunProcess casts back.
                fluxProcess.Settings.Add("OutputConditions", outputConditions);
            }
            else
            {
                fluxProcess.Settings.Add("OutputConditions", null);
            }

            try
            {
                // The argument list passed for the instance holds the event log, the queue manager
                // and a separate copy of the settings. The instance therefore does not see later
                // edits to fluxProcess.Settings.
                List<object> objects = new List<object>();
                objects.Add(_eventLog);
                objects.Add(_queueManager);
                objects.Add(new Dictionary<string, object>(fluxProcess.Settings));

                // IsLoaded is set before creation. It is cleared when the config manager's Result
                // reports an error afterwards, or when anything in this block throws.
                fluxProcess.IsLoaded = true;
                fluxProcess.Instance = _configManager.CreateProcessInstance(fluxProcess.Settings, objects);

                if (_configManager.Result.HasError)
                {
                    fluxProcess.IsLoaded = false;
                    _eventLog.WriteLog(EventType.Error, "ThreadSettings.InstanceConstructor()", _configManager.Result.Exception, string.Format("ClassName: {0}", fluxProcess.Settings["ProcessClassName"].ToString()));
                }
                if (fluxProcess.IsLoaded)
                {
                    // Only loaded processes get a schedule, which is why reconciliation and Stop
                    // check Schedule for null. Handlers are attached before Schedule.Start, so the
                    // first tick is handled. If the instance is not a ProcessThread, the cast
                    // throws, and the schedule is built but never started.
                    fluxProcess.Schedule = Process.GetSchedule(fluxProcess.Settings);
                    fluxProcess.Schedule.OnSchedule += OnScheduleElapsed;

                    ((ProcessThread)fluxProcess.Instance).OnProcessLogAdded += WorkerManager_OnProcessLogAdded;
                    ((ProcessThread)fluxProcess.Instance).OnMessageToWorker += WorkerManager_OnMessageToWorker;

                    fluxProcess.Schedule.Start();

                    // Start followed by Ready marks the thread as loaded and idle in its own log
                    // and in the worker log.
                    AddProcessLogEntry(ProcessLogEntry.NewEntry(fluxProcess.Settings["IdThread"].ToString(), ProcessLogEntryType.Start));
                    AddProcessLogEntry(ProcessLogEntry.NewEntry(fluxProcess.Settings["IdThread"].ToString(), ProcessLogEntryType.Ready));
                }
            }
            catch (Exception ex)
            {
                fluxProcess.IsLoaded = false;
                _eventLog.WriteLog(EventType.Error, "ThreadSettings.InstanceConstructor()", ex, string.Format("ClassName: {0}", fluxProcess.Settings["ProcessClassName"].ToString()));
            }
        }

        /// <summary>
        /// Passes the original sender through, so subscribers can tell which process instance sent
        /// the message.
        /// </summary>
        private void WorkerManager_OnMessageToWorker(object sender, MessageToWorkerEventArgs e)
        {
            if(OnMessageToWorker != null)
            {
                OnMessageToWorker(sender, e);
            }
        }

        /// <summary>
        /// Returns null unless ParametersDataType is set and the matching JSON or XML data entry is
        /// non-null. json is checked first with Contains. For example, "json" with
        /// ParametersJSONData null gives null, and the XML data is not tried.
        /// </summary>
        private Dictionary<string, object> SetProcessParameters(Dictionary<string, object> fluxProcessSettings)
        {
            Dictionary<string, object> res = null;
            if (fluxProcessSettings["ParametersDataType"] != null)
            {
                if (fluxProcessSettings["ParametersDataType"].ToString().Contains(StorageDataType.json.ToString()))
                {
                    if (fluxProcessSettings["ParametersJSONData"] != null)
                    {
                        res = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(fluxProcessSettings["ParametersJSONData"].ToString());
                    }
                }
                else if (fluxProcessSettings["ParametersDataType"].ToString().Contains(StorageDataType.xml.ToString()))
                {
                    if (fluxProcessSettings["ParametersXMLData"] != null)
                    {
                        res = Core.DeserializeObjectFromXML<Dictionary<string, object>>(fluxProcessSettings["ParametersXMLData"].ToString());
                    }
                }
            }
            return (res);
        }

        /// <summary>
        /// Entries logged by a process instance land in the same worker and thread logs as the
        /// manager's own entries.
        /// </summary>
        private void WorkerManager_OnProcessLogAdded(object sender, ProcessLogEventArgs e)
        {
            AddProcessLogEntry(e.ProcessLogEntry);
        }

        /// <summary>
        /// Entry point of the thread launched by Start. It hands control to RunWorkerAsync, which
        /// opens the TCP server before its loop.
        /// </summary>
        private void RunWorker()
        {
            RunWorkerAsync();
        }

        /// <summary>
        /// A Port setting is converted outside the try block, so text that is not a number faults
        /// the returned task. Wait in SetWorkerSettings surfaces that as an AggregateException. A
        /// missing port is logged as a warning, and the server is then built without one. The old
        /// server is stopped before a new one is created. Start-up errors are logged, not thrown.
        /// </summary>
        private async System.Threading.Tasks.Task RestartTcpServer()
        {
            if (_configManager.WorkerSettings[WorkerSettingsParametersName.Port.ToString()] != null)
                portInput = Convert.ToInt32(_configManager.WorkerSettings[WorkerSettingsParametersName.Port.ToString()]);
            else
            {
                portInput = null;
                //Log avisando que no está el puerto
                await _eventLog.WriteLogAsync(EventType.Warn, "Worker.TcpServer().NoPort()", "No existe puerto de entrada configurado");
            }
            try
            {
                if (tcpServer != null)
                    tcpServer.StopServer();
                if (portInput == null)
                    tcpServer = new TCPServer();
                else
                {
                    tcpServer = new TCPServer(portInput.Value);
                }
                // The handler is attached to each newly built server, because the replaced
                // instance and its subscription are dropped.
                tcpServer.OnMessageReceived += TcpServer_OnMessageReceived;
                tcpServer.StartServer();
            }
            catch (System.Exception ex)
            {
                await _eventLog.WriteLogAsync(EventType.Error, "Worker.TcpServer().StartServer()", ex);
            }
        }

        /// <summary>
        /// Opens the TCP server, then waits in 100 ms steps without end. Requests, schedules and
        /// the report timer do the real work on their own callbacks, so the returned task never
        /// completes.
        /// </summary>
        private async System.Threading.Tasks.Task RunWorkerAsync()
        {
            await RestartTcpServer();
            while (true)
            {
                
                try
                {
                    await System.Threading.Tasks.Task.Delay(100);
                }
                catch (System.Exception ex)
                {
                    await _eventLog.WriteLogAsync(EventType.Error, "Worker.RunWorker().Do()", ex);
                }
                await System.Threading.Tasks.Task.Delay(100);
            }
        }
        #endregion


        /// <summary>
        /// NoInlining keeps this method's own stack frame, so frame 1 is its caller. For example, a
        /// call from TcpServer_OnMessageReceived returns "TcpServer_OnMessageReceived", which then
        /// labels FluxResult objects.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetCurrentMethod()
        {
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(1);

            return sf.GetMethod().Name;
        }

        #region [Event Handlers]

        /// <summary>
        /// Atiende las solicitudes recibidas por llamado remoto y responde al cliente.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TcpServer_OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Each request gets exactly one reply. The response starts as VOID/Empty with a
            // DateTime parameter and is overwritten by whichever RequestType branch matches. The
            // branches are independent ifs that compare against enum names, so an unknown type or
            // a parse failure still sends the default or ERROR response. Null or empty text is
            // only logged as a warning.
            string requestText = e.MessageText;

            _eventLog.WriteLog(EventType.Trace, "Worker.OnMessageReceived().Reaction()");

            WorkerRequestResponse workerRequestResponse = new WorkerRequestResponse();
            workerRequestResponse.ResponseCode = "VOID";
            workerRequestResponse.ResponseDescription = "Empty";
            // Local time in sortable form, added before any branch, so even VOID and ERROR replies
            // carry it.
            workerRequestResponse.Parameters.Add("DateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            if (requestText != null && requestText != string.Empty)
            {
                WorkerRequest request = null;
                try
                {
                    // A parse failure leaves request null and replies ERROR, with the exception
                    // text and a FluxResult holding the exception.
                    request = Core.DeserializeObjectFromJSON<WorkerRequest>(requestText);
                }
                catch (Exception ex)
                {
                    Dictionary<string, object> objInclude = new Dictionary<string, object>();
                    objInclude.Add("MessageReceived", requestText);
                    _eventLog.WriteLog(EventType.Error, "Worker.ListenerCallback().ParseMessage()", ex, "Mensaje incluido en log", null, objInclude);

                    workerRequestResponse.ResponseCode = "ERROR";
                    workerRequestResponse.ResponseDescription = ex.Message;
                    workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod(), ex));
                }

                if (request != null)
                {
                    // ChangeSettings only replaces the config manager's dictionaries and does not
                    // apply them. Each part reports 0 when its key is absent, 2 when it was
                    // replaced and 3 when its JSON failed to parse. For example, "Worker=2,
                    // Thread=0, Queue=3" means worker settings were replaced, no thread key was
                    // sent and queue JSON was invalid. The response code is OK whatever the parts
                    // report.
                    if (request.RequestType == WorkerRequestType.ChangeSettings.ToString())
                    {
                        short doWorker = 0;
                        short doThread = 0;
                        short doQueue = 0;

                        if (request.Parameters != null && request.Parameters.Keys.Contains("WorkerSettings") && request.Parameters["WorkerSettings"] != null)
                        {
                            try
                            {
                                doWorker = 1;
                                _configManager.WorkerSettings = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(request.Parameters["WorkerSettings"].ToString());
                                doWorker = 2;
                            }
                            catch (Exception ex)
                            {
                                workerRequestResponse.Parameters.Add("WorkerSettingsComments", "El formato de la clave WorkerSettings debe ser un Dictionary<string, object> serializado en json. Error: " + ex.Message);
                                workerRequestResponse.Parameters.Add("FluxResultWorkerSettings", new FluxResult(GetCurrentMethod(), ex));
                                doWorker = 3;
                            }
                        }
                        else
                        {
                            doWorker = 0;
                            workerRequestResponse.Parameters.Add("WorkerSettingsComments", "Key WorkerSettings not provided");
                        }

                        if (request.Parameters != null && request.Parameters.Keys.Contains("ThreadSettings") && request.Parameters["ThreadSettings"] != null)
                        {
                            try
                            {
                                doThread = 1;
                                // Once set, these thread settings are non-empty, so Start and
                                // CheckUpdateThreadSettings use them instead of loading from the
                                // source.
                                _configManager.ThreadSettings = Core.DeserializeObjectFromJSON<Dictionary<string, Dictionary<string, object>>>(request.Parameters["ThreadSettings"].ToString());
                                doThread = 2;
                            }
                            catch (Exception ex)
                            {
                                workerRequestResponse.Parameters.Add("ThreadSettingsComments", "El formato de la clave ThreadSettings debe ser un Dictionary<string, Dictionary<string, object>> serializado en json. Error: " + ex.Message);
                                workerRequestResponse.Parameters.Add("FluxResultThreadSettings", new FluxResult(GetCurrentMethod(), ex));
                                doThread = 3;
                            }
                        }
                        else
                        {
                            doThread = 0;
                            workerRequestResponse.Parameters.Add("ThreadSettingsComments", "Key ThreadSettings not provided");
                        }

                        if (request.Parameters != null && request.Parameters.Keys.Contains("QueueSettings") && request.Parameters["QueueSettings"] != null)
                        {
                            try
                            {
                                doQueue = 1;
                                _configManager.QueueSettings = Core.DeserializeObjectFromJSON<Dictionary<string, Dictionary<string, object>>>(request.Parameters["QueueSettings"].ToString());
                                doQueue = 2;
                            }
                            catch (Exception ex)
                            {
                                workerRequestResponse.Parameters.Add("QueueSettingsComments", "El formato de la clave QueueSettings debe ser unDictionary<string, Dictionary<string, object>> serializado en json. Error: " + ex.Message);
                                workerRequestResponse.Parameters.Add("FluxResultQueueSettings", new FluxResult(GetCurrentMethod(), ex));
                                doQueue = 3;
                            }
                        }
                        else
                        {
                            doQueue = 0;
                            workerRequestResponse.Parameters.Add("QueueSettingsComments", "Key QueueSettings not provided");
                        }

                        workerRequestResponse.ResponseCode = "OK";
                        workerRequestResponse.ResponseDescription = string.Format("ChangeSettings Status: Worker={0}, Thread={1}, Queue={2}", doWorker.ToString(), doThread.ToString(), doQueue.ToString());
                        workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));

                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                    }
                    // CheckOnly changes nothing. It confirms that the worker answers over TCP.
                    if (request.RequestType == WorkerRequestType.CheckOnly.ToString())
                    {
                        workerRequestResponse.ResponseCode = "OK";
                        workerRequestResponse.ResponseDescription = "Worker respondiendo a comunicación externa";

                        workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));

                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());

                    }
                    // ReloadSettings loads worker and thread settings into the config manager
                    // without applying them. The status text is advanced before each step, so on
                    // ERROR it shows where loading stopped. "Worker=1 Threads=0" means
                    // LoadWorkerSettings threw, and "Worker=2 Threads=1" means LoadThreadSettings
                    // threw.
                    if (request.RequestType == WorkerRequestType.ReloadSettings.ToString())
                    {
                        string status = "";

                        status = string.Format("Reload Status: Worker={0} Threads={1} Queues={2}", "1", "0", "0");

                        try
                        {
                            _configManager.LoadWorkerSettings();

                            status = string.Format("Reload Status: Worker={0} Threads={1} Queues={2}", "2", "1", "0");

                            _configManager.LoadThreadSettings();

                            status = string.Format("Reload Status: Worker={0} Threads={1} Queues={2}", "2", "2", "1");

                            status = string.Format("Reload Status: Worker={0} Threads={1} Queues={2}", "2", "2", "9");

                            workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                            workerRequestResponse.ResponseCode = "OK";
                            workerRequestResponse.ResponseDescription = status;
                        }
                        catch (Exception ex)
                        {
                            workerRequestResponse.ResponseCode = "ERROR";
                            workerRequestResponse.ResponseDescription = status;

                            workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod(), ex));

                        }
                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                    }
                    // CheckAndApplySettings reconciles threads first. The && means worker settings
                    // are applied only when CheckUpdateThreadSettings returned true, so a
                    // reconciliation already running leaves worker settings unapplied and yields
                    // NOTOK.
                    if (request.RequestType == WorkerRequestType.CheckAndApplySettings.ToString())
                    {
                        string status = "";
                        bool statBool = false;

                        status = string.Format("Checking Status: Worker={0} Threads={1} Queues={2}", "0", "1", "9");

                        statBool = CheckUpdateThreadSettings();

                        status = string.Format("Checking Status: Worker={0} Threads={1} Queues={2}", "1", "2", "9");

                        statBool = statBool && CheckUpdateWorkerSettings("WorkerRequest()");

                        status = string.Format("Checking Status: Worker={0} Threads={1} Queues={2}", "2", "2", "9");

                        if (statBool)
                        {
                            workerRequestResponse.ResponseCode = "OK";
                            workerRequestResponse.ResponseDescription = "Executed correctly. " + status;
                        }
                        else
                        {
                            workerRequestResponse.ResponseCode = "NOTOK";
                            workerRequestResponse.ResponseDescription = "Something happened. " + status;
                        }
                        workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                    }
                    // The ForceExecution entry is logged before the lookup, even for an unknown
                    // IdThread, whose missing key then throws and gives ERROR. ExecutionSchedule
                    // runs synchronously, so the reply waits for the whole run. A false result,
                    // for a busy or unloaded process, still replies OK.
                    if (request.RequestType == WorkerRequestType.ForceExecutionThread.ToString())
                    {
                        if (request.Parameters != null && request.Parameters.Keys.Contains("IdThread"))
                        {
                            AddProcessLogEntry(ProcessLogEntry.NewEntry(request.Parameters["IdThread"].ToString(), ProcessLogEntryType.ForceExecution));
                            try
                            {
                                ExecutionSchedule(_threadsList[request.Parameters["IdThread"].ToString()]);

                                workerRequestResponse.ResponseCode = "OK";
                                workerRequestResponse.ResponseDescription = "Forced execution";
                                workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                            }
                            catch (Exception ex)
                            {
                                workerRequestResponse.ResponseCode = "ERROR";
                                workerRequestResponse.ResponseDescription = "Something happened. Check Flux Eventlog and FluxResult attached.";
                                workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod(), ex));
                                _eventLog.WriteLog(EventType.Error, "Worker.MessageReceived()." + request.RequestType + "()", ex, "Error forzando ejecución");
                            }
                        }
                        else
                        {
                            workerRequestResponse.ResponseCode = "NOTOK";
                            workerRequestResponse.ResponseDescription = "The important IdThread parameter is required.";
                            workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                        }

                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                    }

                    // Reports to the repository synchronously. If a report is already running,
                    // ReportStatusWorker returns at once without reporting, and the reply is still
                    // OK.
                    if (request.RequestType == WorkerRequestType.ForceReportStats.ToString())
                    {
                        ReportStatusWorker(true);

                        workerRequestResponse.ResponseCode = "OK";
                        workerRequestResponse.ResponseDescription = "Forced status report";
                        workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());

                    }
                    // Saves in the order worker, threads, queues, where queues go through the
                    // queue manager's own config manager. {3} puts the target mode into the text.
                    // On ERROR, "Worker=2 Threads=1 Queues=0" means SaveThreadSettings threw after
                    // worker settings had been saved.
                    if (request.RequestType == WorkerRequestType.SaveSettingsToDatabase.ToString())
                    {
                        string stat = "";

                        stat = string.Format("Saving to {3}  Status: Worker={0} Threads={1} Queues={2}", "1", "0", "0", WorkerSettingsSourceMode.Database);

                        try
                        {
                            _configManager.SaveWorkerSettings(WorkerSettingsSourceMode.Database);

                            stat = string.Format("Saving to {3}  Status: Worker={0} Threads={1} Queues={2}", "2", "1", "0", WorkerSettingsSourceMode.Database);

                            _configManager.SaveThreadSettings(WorkerSettingsSourceMode.Database);

                            stat = string.Format("Saving to {3}  Status: Worker={0} Threads={1} Queues={2}", "2", "2", "1", WorkerSettingsSourceMode.Database);

                            _queueManager.ConfigQueueManager.SaveQueueSettings(WorkerSettingsSourceMode.Database);

                            stat = string.Format("Saving to {3}  Status: Worker={0} Threads={1} Queues={2}", "2", "2", "2", WorkerSettingsSourceMode.Database);
                            workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                            workerRequestResponse.ResponseCode = "OK";
                            workerRequestResponse.ResponseDescription = stat;
                        }
                        catch (Exception ex)
                        {
                            workerRequestResponse.ResponseCode = "ERROR";
                            workerRequestResponse.ResponseDescription = stat;
                            workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod(), ex));
                        }

                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());

                    }
                    // Same sequence and status meaning as the database save, with File as the
                    // target. SaveConfigToFile, by contrast, saves queue settings through
                    // _configManager.
                    if (request.RequestType == WorkerRequestType.SaveSettingsToFile.ToString())
                    {
                        string stat = "";

                        stat = string.Format("Saving to {3} Status: Worker={0} Threads={1} Queues={2}", "1", "0", "0", WorkerSettingsSourceMode.File);

                        try
                        {
                            _configManager.SaveWorkerSettings(WorkerSettingsSourceMode.File);

                            stat = string.Format("Saving to {3}  Status: Worker={0} Threads={1} Queues={2}", "2", "1", "0", WorkerSettingsSourceMode.File);

                            _configManager.SaveThreadSettings(WorkerSettingsSourceMode.File);

                            stat = string.Format("Saving to {3}  Status: Worker={0} Threads={1} Queues={2}", "2", "2", "1", WorkerSettingsSourceMode.File);

                            _queueManager.ConfigQueueManager.SaveQueueSettings(WorkerSettingsSourceMode.File);

                            stat = string.Format("Saving to {3}  Status: Worker={0} Threads={1} Queues={2}", "2", "2", "2", WorkerSettingsSourceMode.File);
                            workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                            workerRequestResponse.ResponseCode = "OK";
                            workerRequestResponse.ResponseDescription = stat;
                        }
                        catch (Exception ex)
                        {
                            workerRequestResponse.ResponseCode = "ERROR";
                            workerRequestResponse.ResponseDescription = stat;
                            workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod(), ex));
                        }

                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());

                    }
                    // Builds stats without sending them to a repository and returns them as JSON
                    // under Data. If a report is already running, the stats dictionary is null and
                    // that null is what gets serialized.
                    if (request.RequestType == WorkerRequestType.SendStats.ToString())
                    {
                        Dictionary<string, object> dicsStats = ReportStatusWorker(false);
                        string encodedStats = Core.SerializeObjectToJSON(dicsStats);
                        
                        workerRequestResponse.ResponseCode = "OK";
                        workerRequestResponse.ResponseDescription = "Status attached. Paramater name Data.";
                        workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                        workerRequestResponse.Parameters.Add("Data", encodedStats);
                    }
                    if (request.RequestType == WorkerRequestType.StartWorker.ToString())
                    {
                        workerRequestResponse.ResponseCode = "INFO";
                        workerRequestResponse.ResponseDescription = "Método no implementado";
                        workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                    }
                    if (request.RequestType == WorkerRequestType.StopWorker.ToString())
                    {
                        workerRequestResponse.ResponseCode = "INFO";
                        workerRequestResponse.ResponseDescription = "Método no implementado";
                        workerRequestResponse.Parameters.Add("FluxResult", new FluxResult(GetCurrentMethod()));
                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                    }
                    // Message must hold a serialized FluxMessage and QueueName must name a queue
                    // already registered in Queues, because AddMessage is called on the Queues
                    // entry and no queue is created here. Each missing parameter gives its own
                    // NOTOK text. Timing is logged with a null IdThread, so it appears only in the
                    // worker log.
                    if (request.RequestType == WorkerRequestType.MessageToQueue.ToString())
                    {
                        FluxMessage msg = null;
                        FluxResult queueResult = null;
                        try
                        {
                            if (request.Parameters != null)
                            {
                                if (request.Parameters.ContainsKey("Message") && request.Parameters["Message"] != null && request.Parameters["Message"].ToString() != string.Empty)
                                {
                                    if (request.Parameters.ContainsKey("QueueName") && request.Parameters["QueueName"] != null && request.Parameters["QueueName"].ToString() != string.Empty)
                                    {
                                        string addToQueueName = request.Parameters["QueueName"].ToString();
                                        msg = FluxMessage.DeserializeObject(request.Parameters["Message"].ToString());

                                        Stopwatch sw = new Stopwatch();
                                        if (msg != null)
                                        {
                                            try
                                            {
                                                sw.Reset();
                                                sw.Start();
                                                // The elapsed milliseconds around AddMessage become
                                                // the Time property of the AddMessage entry, which
                                                // CalculateAverages later averages.
                                                queueResult = _queueManager.Queues[addToQueueName].AddMessage(msg);
                                                sw.Stop();
                                                workerRequestResponse.ResponseCode = "OK";
                                                workerRequestResponse.ResponseDescription = "Message was placed.";
                                                AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.AddMessage, queueResult.Exception, "Time", sw.ElapsedMilliseconds, "QueueName", addToQueueName));
                                                if (queueResult.HasError)
                                                {
                                                    _eventLog.WriteLog(EventType.Error, "MessageReceived().AddMessage()", queueResult.Exception, string.Format("Error agregando mensaje a Queue: {0}", addToQueueName), (Dictionary<string, object>)null);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                if (sw.IsRunning) sw.Stop();
                                                queueResult = new FluxResult(GetCurrentMethod(), ex);

                                                AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.ErrorAddMessage, ex, "Time", sw.ElapsedMilliseconds, "QueueName", addToQueueName));
                                                _eventLog.WriteLog(EventType.Error, "MessageReceived().AddMessage()", ex, string.Format("Error agregando mensaje a Queue: {0}", addToQueueName), (Dictionary<string, object>)null);
                                            }
                                        }
                                        else
                                        {
                                            workerRequestResponse.ResponseCode = "NOTOK";
                                            workerRequestResponse.ResponseDescription = "Invalid Message. Empty object.";
                                        }
                                    }
                                    else
                                    {
                                        workerRequestResponse.ResponseCode = "NOTOK";
                                        workerRequestResponse.ResponseDescription = "Parameter QueueName is required.";
                                    }
                                }
                                else
                                {
                                    workerRequestResponse.ResponseCode = "NOTOK";
                                    workerRequestResponse.ResponseDescription = "Parameter Message with a json serialized FluxMessage is required.";
                                }
                            }
                            else
                            {
                                workerRequestResponse.ResponseCode = "NOTOK";
                                workerRequestResponse.ResponseDescription = "Parameters are required. Message and QueueName.";
                            }
                        }
                        catch (Exception ex)
                        {
                            _eventLog.WriteLog(EventType.Error, "MessageReceived().MessageToQueueAction()", ex);
                            queueResult = new FluxResult(GetCurrentMethod(), ex);
                            workerRequestResponse.ResponseCode = "ERROR";
                            workerRequestResponse.ResponseDescription = ex.Message;
                        }

                        // On the NOTOK paths queueResult is still null, so the FluxResult
                        // parameter is null there.
                        workerRequestResponse.Parameters.Add("FluxResult", queueResult);
                        workerRequestResponse.Parameters.Add("WorkerRequestType", request.RequestType.ToString());
                    }
                }
            }
            else
            {
                _eventLog.WriteLog(EventType.Warn, "Worker.ListenerCallback().ParseMessage()", "Mensaje vacío");
            }

            //SendDataToClient
            try
            {
                ((TCPSocketListener)sender).SendToClient(WorkerRequestResponse.GetResponsePackage(workerRequestResponse));
            }
            catch (Exception ex)
            {
                // A failure to send the reply, including a sender that is not a TCPSocketListener,
                // is only logged. Whatever the request changed stays changed.
                _eventLog.WriteLog(EventType.Error, "Worker.TcpServer().Response()", ex, "Error respondiendo solicitud");
            }
        }



        #endregion

        #region [Local operations]

        /// <summary>
        /// Evento que se dispara cuando se cumplen el intervalo: Aquí se ejecuta el hilo
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnScheduleElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The schedule's Id must equal the IdThread key under which its process is registered.
            // Otherwise the indexer throws inside the schedule callback.
            Process process = _threadsList[((Schedule)sender).Id];

            ExecutionSchedule(process);

        }

        /// <summary>
        /// Runs one scheduled pass and returns true when RunProcess finished without throwing. An
        /// unloaded process only logs a warning, and a process already executing logs Busy, with
        /// both returning false. A normal run logs StartExecution, RunProcess's own entries,
        /// EndExecution with Time, then Ready.
        /// </summary>
        protected bool ExecutionSchedule(Process process)
        {
            bool response = false;

            //**Se verifica que tengamos una instancia cargada
            if (!process.IsLoaded)
            {
                _eventLog.WriteLog(EventType.Warn, "OnScheduleElapsed()", null, "Proceso no cargado", null, process.Settings);
                return response;
            }
            //**Se verifica que no hubiera ya un proceso en ejecución
            if (process.Executing)
            {
                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.Busy));
                _eventLog.WriteLog(EventType.Trace, "OnScheduleElapsed()", null, "Proceso ocupado", null, process.Settings);
                return response;
            }

            Stopwatch sw = null;
            try
            {
                // Executing is set before any work and cleared in finally, so overlapping ticks
                // for the same process are turned away as Busy while this run lasts.
                process.Executing = true;

                sw = Stopwatch.StartNew();
                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.StartExecution));
                RunProcess(process);
                sw.Stop();
                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.EndExecution, "Time", sw.ElapsedMilliseconds));
                response = true;
            }
            catch (Exception ex)
            {
                if (sw.IsRunning) sw.Stop();
                // RunProcess wraps its failures, so this ErrorEndExecution entry carries the
                // wrapping exception and the elapsed time up to the failure.
                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.ErrorEndExecution, ex, "Time", sw.ElapsedMilliseconds));
                _eventLog.WriteLog(EventType.Error, "OnScheduleElapsed()", ex, "Error en la ejecución del Process Thread. Se incluye Settings del proceso", null, process.Settings);
            }
            finally
            {
                // Ready is logged and Executing cleared in finally, so a failed run does not leave
                // the process marked busy.
                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.Ready));
                process.Executing = false;
            }

            return response;
        }

        /// <summary>
        /// Ejecuta el Proceso iniciando con la cola del InputQueueName,leyendo los mensajes,eliminándolos una vez exitoso su procesamiento o llevándolos a ErrorQueueName,
        /// luego leyendo OutputConditions para llvarlos a las colas correspondientes.
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        protected bool RunProcess(Process process)
        {
            try
            {
                string iqName = null, eqName = null;
                Stopwatch sw = new Stopwatch();
                FluxResult queueResult = null;
                // exit starts true. When the action is skipped because the instance is missing or
                // the process is not loaded, a message that was read still takes the success path
                // below.
                bool exit = true;
                //**Se verifican las condiciones del proceso leyendo los settings

                if (process.Settings["InputQueueName"] != null)
                {
                    iqName = process.Settings["InputQueueName"].ToString();
                }
                if (process.Settings["ErrorQueueName"] != null)
                {
                    eqName = process.Settings["ErrorQueueName"].ToString();
                }

                FluxMessage msg = null;


                // Without an input queue nothing is read, and the condition below lets the action
                // run once with a null message. A process without an input queue is a plain
                // scheduled task.
                if (iqName != null)
                {
                    try
                    {
                        sw.Reset();
                        sw.Start();
                        // A failed read is logged and leaves msg null. The action is then skipped,
                        // nothing is deleted or routed, and the loop ends after one pass.
                        msg = _queueManager.Queues[iqName].GetMessage();
                        sw.Stop();
                        if (msg == null)
                        {
                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.NoMessage, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                        }
                        else
                        {
                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.GetMessage, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                        }
                    }
                    catch (Exception ex)
                    {
                        if (sw.IsRunning) sw.Stop();
                        AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.ErrorGetMessage, ex, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                        _eventLog.WriteLog(EventType.Error, "RunProcess().GetMessage()", ex, string.Format("Error consiguiendo mensaje desde InputQueue: {0}", iqName), null, process.Settings);
                    }
                }

                do
                {
                    // The identifiers are saved before the action because ProcessAction takes msg
                    // by ref and may replace it or set it to null. The delete must still target
                    // the message that was actually read.
                    string prevPreId = null;
                    string prevReceipt = null;
                    if (msg != null)
                    {
                        prevPreId = msg.PreId;
                        prevReceipt = msg.PopReceipt;
                    }

                    if (process.Instance != null && process.IsLoaded && (msg != null || iqName == null))
                    {
                        //**Se ejecuta el proceso del usuario
                        try
                        {
                            sw.Reset();
                            sw.Start();

                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.StartAction));
                            // True accepts the message: it is deleted from the input queue and
                            // routed by output conditions. False, or an exception, sends it to the
                            // error queue. Routing uses msg as the action left it.
                            exit = ((ProcessThread)process.Instance).ProcessAction(ref msg);
                            sw.Stop();
                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.EndAction, "Time", sw.ElapsedMilliseconds));
                        }
                        catch (Exception ex)
                        {
                            if (sw.IsRunning) sw.Stop();
                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.ErrorEndAction, ex, "Time", sw.ElapsedMilliseconds));
                            exit = false;
                            _eventLog.WriteLog(EventType.Error, "RunProcess().ProcessAction()", ex, "Error ejecutando ProcessAction", null, process.Settings);
                        }
                    }

                    //**Enviar a ErrorQueue o a OutputQueue
                    if (exit)
                    {
                        // The delete runs only when a message was read, and it always targets the
                        // input queue. Its failure is logged, and routing goes on.
                        if (prevPreId != null)
                        {
                            try
                            {
                                sw.Reset();
                                sw.Start();
                                queueResult = _queueManager.Queues[iqName].DeleteMessage(prevPreId, prevReceipt);
                                sw.Stop();
                                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.DeleteMessage, queueResult.Exception, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                                if (queueResult.HasError)
                                {
                                    _eventLog.WriteLog(EventType.Error, "RunProcess().DeleteMessage()", queueResult.Exception, string.Format("Error eliminando mensaje en InputQueue: {0}", iqName), null, process.Settings);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (sw.IsRunning) sw.Stop();
                                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.ErrorDeleteMessage, ex, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                                _eventLog.WriteLog(EventType.Error, "RunProcess().DeleteMessage()", ex, string.Format("Error eliminando mensaje en InputQueue: {0}", iqName), null, process.Settings);
                            }
                        }

                        //**OutputConditions
                        if (process.Settings.ContainsKey("OutputConditions")
                            && process.Settings["OutputConditions"] != null
                            && msg != null)
                        {
                            string addToQueueName = null;
                            List<KeyValuePair<string, List<OutputCondition>>> outputConditions = (List<KeyValuePair<string, List<OutputCondition>>>)process.Settings["OutputConditions"];
                            foreach (KeyValuePair<string, List<OutputCondition>> keyVal in outputConditions)
                            {
                                addToQueueName = null;
                                if (keyVal.Value == null)
                                {
                                    addToQueueName = keyVal.Key;
                                }
                                else
                                {
                                    try
                                    {
                                        //Verificar si el mensaje tiene las propiedades correspondientes, para ello, el mensaje debe tener un FluxMessage.Body(dictionary<string, object>)
                                        if (msg.Body is Dictionary<string, object>)
                                        {
                                            if (keyVal.Value != null)
                                            {
                                                foreach (OutputCondition condition in keyVal.Value)
                                                {
                                                    if (((Dictionary<string, object>)(msg.Body)).ContainsKey(condition.PropertyName))
                                                    {
                                                        //evaluar si el valor de la propiedad es igual al EqualValue, en cuyo caso va a agregar ese mensaje a la cola correspondiente
                                                        if (condition.EqualValue == null || Convert.ToString(((Dictionary<string, object>)(msg.Body))[condition.PropertyName]) == Convert.ToString(condition.EqualValue))
                                                        {
                                                            addToQueueName = keyVal.Key;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                addToQueueName = keyVal.Key;
                                            }
                                        }
                                        else
                                        {
                                            _eventLog.WriteLog(EventType.Error, "RunProcess().CheckingConditions()", string.Format("El mensaje ID: {0} proveniente del proceso {1} no contiene una colección de propiedades para evaluar su condición.", msg.Id, process.Settings["IdThread"].ToString()));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _eventLog.WriteLog(EventType.Error, "RunProcess().CheckingConditions()", ex, string.Format("Error instanciando condiciones de salida en OutputQueue: {0}", keyVal.Key), null, process.Settings);
                                    }
                                }
                                if (addToQueueName != null)
                                {
                                    //AGREGAR EN LA COLA CORRESPONDIENTE
                                    if (msg != null)
                                    {
                                        try
                                        {
                                            sw.Reset();
                                            sw.Start();
                                            queueResult = _queueManager.Queues[addToQueueName].AddMessage(msg);
                                            sw.Stop();
                                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.AddMessage, queueResult.Exception, "Time", sw.ElapsedMilliseconds, "QueueName", addToQueueName));
                                            if (queueResult.HasError)
                                            {
                                                _eventLog.WriteLog(EventType.Error, "RunProcess().AddMessage()", queueResult.Exception, string.Format("Error agregando mensaje a OutputQueue: {0}", addToQueueName), null, process.Settings);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (sw.IsRunning) sw.Stop();
                                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.ErrorAddMessage, ex, "Time", sw.ElapsedMilliseconds, "QueueName", addToQueueName));
                                            _eventLog.WriteLog(EventType.Error, "RunProcess().AddMessage()", ex, string.Format("Error agregando mensaje a OutputQueue: {0}", addToQueueName), null, process.Settings);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // On failure the message is copied to the error queue when one is
                        // configured, and it is not deleted from the input queue on this path.
                        // With no error queue, the failure is only visible in the logs.
                        if (eqName != null && msg != null)
                        {
                            try
                            {
                                sw.Reset();
                                sw.Start();
                                queueResult = _queueManager.Queues[eqName].AddMessage(msg);
                                sw.Stop();
                                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.AddMessage, queueResult.Exception, "Time", sw.ElapsedMilliseconds, "QueueName", eqName));
                                if (queueResult.HasError)
                                {
                                    _eventLog.WriteLog(EventType.Error, "RunProcess().AddMessage()", queueResult.Exception, string.Format("Error agregando mensaje a ErrorQueue: {0}", eqName), null, process.Settings);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (sw.IsRunning) sw.Stop();
                                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.ErrorAddMessage, ex, "Time", sw.ElapsedMilliseconds, "QueueName", eqName));
                                _eventLog.WriteLog(EventType.Error, "RunProcess().AddMessage()", ex, string.Format("Error agregando mensaje a ErrorQueue: {0}", eqName), null, process.Settings);
                            }
                        }
                    }
                    
                    //**Re leer una vez más la cola si: hubo mensaje para procesar, continuó procesando y se encuentra autorefresh activo
                    bool nextProcessing = false;
                    // nextProcessing reflects msg after the action. An action that set msg to null
                    // ends the loop even when AutoRefresh is on.
                    if (msg != null)
                        nextProcessing = true;
                    msg = null;
                    // Another read happens only when there is an input queue, a message was
                    // handled, the action succeeded and the queue's AutoRefresh parameter is true.
                    // For example, with AutoRefresh on and three waiting messages that all
                    // succeed, the action runs three times, and the fourth read logs NoMessage and
                    // ends the loop.
                    if (
                        iqName != null 
                        & nextProcessing 
                        & exit 
                        && _queueManager.Queues[iqName].Parameters != null 
                        && _queueManager.Queues[iqName].Parameters.ContainsKey("AutoRefresh") 
                        && Core.ToBoolean(_queueManager.Queues[iqName].Parameters["AutoRefresh"]))
                    {
                        try
                        {
                            sw.Reset();
                            sw.Start();
                            msg = _queueManager.Queues[iqName].GetMessage();
                            sw.Stop();

                            if (msg == null)
                            {
                                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.NoMessage, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                            }
                            else
                            {
                                AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.GetMessage, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                            }
                        }
                        catch (Exception ex)
                        {
                            if (sw.IsRunning) sw.Stop();
                            AddProcessLogEntry(ProcessLogEntry.NewEntry(process.Settings["IdThread"].ToString(), ProcessLogEntryType.ErrorGetMessage, ex, "Time", sw.ElapsedMilliseconds, "QueueName", iqName));
                            _eventLog.WriteLog(EventType.Error, "RunProcess().GetMessage2()", ex, string.Format("Error consiguiendo mensaje desde InputQueue: {0}", iqName), null, process.Settings);
                        }
                    }
                } while (msg != null);
            }
            catch (Exception ex)
            {
                // Failures are logged with the process settings, then rethrown wrapped, so
                // ExecutionSchedule records ErrorEndExecution. When the method returns normally,
                // the result is true.
                _eventLog.WriteLog(EventType.Error, "RunProcess()", ex, "Error en la ejecución del Process. Se incluye Settings del proceso", null, process.Settings);
                throw new Exception("Error en la ejecución del hilo de Proceso", ex);
            }
            return (true);
        }

        #endregion

        #region [Worker]

        /// <summary>
        /// Guard for ReportStatusWorker. While it is set, a timer tick or remote request gets null
        /// back instead of starting a second report.
        /// </summary>
        private bool IsReporting { get; set; }

        /// <summary>
        /// Timer ticks always report to the repository. The returned stats dictionary is discarded.
        /// </summary>
        private void TimerReport_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ReportStatusWorker(true);
        }

        /// <summary>
        /// Returns a dictionary with DateTimeString, DateTime, DateTimeUTC, ThreadStats (IdThread
        /// mapped to counts, times, health and its Log), WorkerStats, ProcessLog and WorkerLog. It
        /// returns null when a report is already running. The thread log dictionary is copied, but
        /// the ProcessLog objects in it are the live ones.
        /// </summary>
        private Dictionary<string, object> ReportStatusWorker(bool reportToRepository)
        {
            Dictionary<string, object> toReturn = new Dictionary<string, object>();

            if (IsReporting)
                return null;

            Stopwatch sw = new Stopwatch();
            AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.ReportStats));
            sw.Start();
            try
            {
                //Diccionario con la relación idThread y su log
                Dictionary<string, ProcessLog> tmpDicsProcessLog;
                lock (_threadLogsList)
                {
                    tmpDicsProcessLog = new Dictionary<string, ProcessLog>(_threadLogsList);
                }
                //log de worker
                ProcessLog tmpWorkerProcessLog;
                lock (_workerProcessLogList)
                {
                    tmpWorkerProcessLog = _workerProcessLogList.Clone();
                }

                // The flag is raised only after both log copies are taken and cleared in finally,
                // so a failed report does not block later ones.
                IsReporting = true;

                DateTime dtNow = DateTime.Now;

                toReturn.Add("DateTimeString", dtNow.ToString("yyyy-MM-dd HH:mm:ss"));
                toReturn.Add("DateTime", dtNow);
                toReturn.Add("DateTimeUTC", dtNow.ToUniversalTime());

                Dictionary<string, Dictionary<string, object>> statsThread = new Dictionary<string, Dictionary<string, object>>();
                Dictionary<string, object> totsAverages = new Dictionary<string, object>();
                foreach (KeyValuePair<string, ProcessLog> keyLogger in tmpDicsProcessLog)
                {
                    totsAverages = new Dictionary<string, object>();

                    //Calcular promedios de tiempo: obtener la lista de tipos, luego los promedios de su tiempo de ejecución y count para cada tipo
                    CalculateAverages(ref totsAverages, keyLogger.Value.ProcessLogEntries);

                    //Calcular la 'salud' del proceso al igual que la salud para el último lote de colas
                    CalculateHealth(ref totsAverages, keyLogger.Value.ProcessLogEntries);

                    //Agregar el log correspondiente en caso de necesitar detalle del proceso
                    totsAverages.Add("Log", keyLogger.Value);

                    statsThread.Add(keyLogger.Key, totsAverages);
                }

                totsAverages = new Dictionary<string, object>();

                //Calcular promedios de tiempo: obtener la lista de tipos, luego los promedios de su tiempo de ejecución y count para cada tipo
                CalculateAverages(ref totsAverages, tmpWorkerProcessLog.ProcessLogEntries);

                //Calcular la 'salud' del proceso al igual que la salud para el último lote de colas
                CalculateHealth(ref totsAverages, tmpWorkerProcessLog.ProcessLogEntries);

                toReturn.Add("ThreadStats", statsThread);
                toReturn.Add("WorkerStats", totsAverages);

                toReturn.Add("ProcessLog", tmpDicsProcessLog);
                toReturn.Add("WorkerLog", tmpWorkerProcessLog);


                if (reportToRepository)
                {
                    // Thread stats go first. The worker log is then added to totsAverages, the
                    // same dictionary already returned as WorkerStats, so the returned WorkerStats
                    // carries a Log key only when the report went to the repository.
                    _statsManager.InformThreadStats(ReportMode, this._workerName, this._instanceNumber, statsThread, _storageDataType);
                    totsAverages.Add("Log", tmpWorkerProcessLog);
                    _statsManager.InformWorkerStats(ReportMode, this._workerName, this._instanceNumber, this._serverName, this._solutionName, totsAverages, _storageDataType);
                }

                sw.Stop();
                // The report logs itself twice: a plain ReportStats entry at the start and this
                // one with Time and ToRepository. On failure the second entry also carries the
                // exception.
                AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.ReportStats, "Time", sw.ElapsedMilliseconds, "ToRepository", reportToRepository));
            }
            catch (Exception ex)
            {
                if (sw.IsRunning) sw.Stop();
                AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.ReportStats, ex, "Time", sw.ElapsedMilliseconds, "ToRepository", reportToRepository));
                _eventLog.WriteLog(EventType.Error, "Worker.ReportStatusWorker()", ex);
            }
            finally
            {
                IsReporting = false;
            }
            return toReturn;
        }

        /// <summary>
        /// For each entry type with at least one entry, adds _Count, _CountLast10, which counts
        /// this type among the 10 newest entries of any type, _AvgTime over entries carrying Time,
        /// and _AvgTimeLast10 over the 10 newest entries of this type that carry Time. Types with
        /// no entries add no keys.
        /// </summary>
        private void CalculateAverages(ref Dictionary<string, object> totals, IReadOnlyList<ProcessLogEntry> processLogEntries)
        {
            var processTypeList = Enum.GetValues(typeof(ProcessLogEntryType)).Cast<ProcessLogEntryType>();

            int cnt = 0;
            double avg = 0;
            IEnumerable<ProcessLogEntry> cntQuery;
            IEnumerable<ProcessLogEntry> avgQuery;
            
            foreach (ProcessLogEntryType plt in processTypeList)
            {
                cntQuery = processLogEntries == null ? new List<ProcessLogEntry>() : processLogEntries.Where(k => k != null && k.ProcessLogEntryType == plt.ToString());
                avgQuery = processLogEntries == null ? new List<ProcessLogEntry>() : processLogEntries.ToList().AsEnumerable<ProcessLogEntry>().Reverse().Take(10).Where(k => k != null && k.ProcessLogEntryType == plt.ToString());

                cnt = cntQuery.Count();
                if (cnt != 0)
                {

                    totals.Add(plt.ToString() + "_Count", cnt);
                    totals.Add(plt.ToString() + "_CountLast10", avgQuery.Count());

                    // Time must be a boxed long, as Stopwatch.ElapsedMilliseconds gives, because
                    // unboxing any other numeric type to long? throws. Example: GetMessage entries
                    // with Time 4 and 6 give GetMessage_AvgTime 5. With no Time at all, Average
                    // returns null and no time keys are added.
                    double? avgTime = cntQuery.Where(t => t.Properties.ContainsKey("Time")).Select(t => (long?)t.Properties["Time"]).Average();
                    if (avgTime.HasValue)
                    {
                        avg = avgTime.Value;
                        totals.Add(plt.ToString() + "_AvgTime", avg);

                        avg = cntQuery.Reverse().Take(10).Where(t => t.Properties.ContainsKey("Time")).Select(t => (long?)t.Properties["Time"]).Average() ?? 0;
                        totals.Add(plt.ToString() + "_AvgTimeLast10", avg);
                    }

                }
            }
        }

        /// <summary>
        /// Adds Count, CountErrors, CountErrorsLast10, then success ratios for five pairs:
        /// EndAction, AddMessage, DeleteMessage, GetMessage and EndExecution, each against its
        /// Error type. A missing _Count key sums to 0. Pairs with zero total add no key. A null log
        /// adds nothing.
        /// </summary>
        private void CalculateHealth(ref Dictionary<string, object> totals, IReadOnlyList<ProcessLogEntry> processLogEntries)
        {
            if (processLogEntries != null)
            {


                List<ProcessLogEntry> entries = new List<ProcessLogEntry>(processLogEntries);

                totals.Add("Count", entries.Count());

                var queryErrors = entries.Where(k => k != null && k.HasError);
                totals.Add("CountErrors", queryErrors.Count());


                var queryErrorsLast10 = entries.ToList().AsEnumerable<ProcessLogEntry>().Reverse().Take(10).Where(k => k.HasError);
                totals.Add("CountErrorsLast10", queryErrorsLast10.Count());


                int fails_1 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorEndAction.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));
                int success_1 = totals.Where(t => t.Key == ProcessLogEntryType.EndAction.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));

                int fails_2 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorAddMessage.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));
                int success_2 = totals.Where(t => t.Key == ProcessLogEntryType.AddMessage.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));

                int fails_3 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorDeleteMessage.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));
                int success_3 = totals.Where(t => t.Key == ProcessLogEntryType.DeleteMessage.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));

                int fails_4 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorGetMessage.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));
                int success_4 = totals.Where(t => t.Key == ProcessLogEntryType.GetMessage.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));

                int fails_5 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorEndExecution.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));
                int success_5 = totals.Where(t => t.Key == ProcessLogEntryType.EndExecution.ToString() + "_Count").Sum(t => Convert.ToInt32(t.Value));

                int sum1 = fails_1 + success_1;
                int sum2 = fails_2 + success_2;
                int sum3 = fails_3 + success_3;
                int sum4 = fails_4 + success_4;
                int sum5 = fails_5 + success_5;
                // The ratio is success divided by success plus failure, as a decimal. For example,
                // 8 AddMessage and 2 ErrorAddMessage give AddMessage_Health 0.8.
                if (sum2 != 0)
                    totals.Add(ProcessLogEntryType.AddMessage.ToString() + "_Health", Convert.ToDecimal(success_2) / sum2);
                if (sum1 != 0)
                    totals.Add(ProcessLogEntryType.EndAction.ToString() + "_Health", Convert.ToDecimal(success_1) / sum1);
                if (sum3 != 0)
                    totals.Add(ProcessLogEntryType.DeleteMessage.ToString() + "_Health", Convert.ToDecimal(success_3) / sum3);
                if (sum4 != 0)
                    totals.Add(ProcessLogEntryType.GetMessage.ToString() + "_Health", Convert.ToDecimal(success_4) / sum4);
                if (sum5 != 0)
                    totals.Add(ProcessLogEntryType.EndExecution.ToString() + "_Health", Convert.ToDecimal(success_5) / sum5);


                // Overall Health pools the five pairs. For example, pairs of 8 and 2 and of 5 and
                // 0 give 13/15, about 0.8667.
                int r = sum1 + sum2 + sum3 + sum4 + sum5;
                int t_all = success_1 + success_2 + success_3 + success_4 + success_5;
                if (r != 0)
                    totals.Add("Health", Convert.ToDecimal(t_all) / r);

                // The Last10 ratios use _CountLast10 values, which are taken from the 10 newest
                // entries of any type, so each denominator is at most 10.
                int fails_1_last10 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorEndAction.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));
                int success_1_last10 = totals.Where(t => t.Key == ProcessLogEntryType.EndAction.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));

                int fails_2_last10 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorAddMessage.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));
                int success_2_last10 = totals.Where(t => t.Key == ProcessLogEntryType.AddMessage.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));

                int fails_3_last10 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorDeleteMessage.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));
                int success_3_last10 = totals.Where(t => t.Key == ProcessLogEntryType.DeleteMessage.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));

                int fails_4_last10 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorGetMessage.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));
                int success_4_last10 = totals.Where(t => t.Key == ProcessLogEntryType.GetMessage.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));

                int fails_5_last10 = totals.Where(t => t.Key == ProcessLogEntryType.ErrorEndExecution.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));
                int success_5_last10 = totals.Where(t => t.Key == ProcessLogEntryType.EndExecution.ToString() + "_CountLast10").Sum(t => Convert.ToInt32(t.Value));

                int sum1_last10 = fails_1_last10 + success_1_last10;
                int sum2_last10 = fails_2_last10 + success_2_last10;
                int sum3_last10 = fails_3_last10 + success_3_last10;
                int sum4_last10 = fails_4_last10 + success_4_last10;
                int sum5_last10 = fails_5_last10 + success_5_last10;

                if (sum2_last10 != 0)
                    totals.Add(ProcessLogEntryType.AddMessage.ToString() + "_HealthLast10", Convert.ToDecimal(success_2_last10) / sum2_last10);
                if (sum1_last10 != 0)
                    totals.Add(ProcessLogEntryType.EndAction.ToString() + "_HealthLast10", Convert.ToDecimal(success_1_last10) / sum1_last10);
                if (sum3_last10 != 0)
                    totals.Add(ProcessLogEntryType.DeleteMessage.ToString() + "_HealthLast10", Convert.ToDecimal(success_3_last10) / sum3_last10);
                if (sum4_last10 != 0)
                    totals.Add(ProcessLogEntryType.GetMessage.ToString() + "_HealthLast10", Convert.ToDecimal(success_4_last10) / sum4_last10);
                if (sum5_last10 != 0)
                    totals.Add(ProcessLogEntryType.EndExecution.ToString() + "_HealthLast10", Convert.ToDecimal(success_5_last10) / sum5_last10);


                int r_last10 = sum1_last10 + sum2_last10 + sum3_last10 + sum4_last10 + sum5_last10;
                int t_last10 = success_1_last10 + success_2_last10 + success_3_last10 + success_4_last10 + success_5_last10;
                if (r_last10 != 0)
                    totals.Add("HealthLast10", Convert.ToDecimal(t_last10) / r_last10);
            }
        }

        /// <summary>
        /// Terminar la ejecución del Worker
        /// </summary>
        public bool Stop()
        {
            // The report timer stops first, so no report starts while processes are being shut
            // down. The TCP server is then stopped and dropped.
            timerReport.Stop();
            if (tcpServer != null)
            {
                tcpServer.StopServer();
                tcpServer = null;
            }

            //*******Detener schedulers*******
            if (_threadsList != null && _threadsList.Count > 0)
            {
                try
                {
                    foreach (KeyValuePair<string, Process> keyProcess in _threadsList)
                    {
                        if (keyProcess.Value != null && keyProcess.Value.Instance != null && keyProcess.Value.IsLoaded && keyProcess.Value.Schedule != null)
                        {
                            // IsLoaded is cleared before the schedule stops, so a tick already
                            // under way reaches ExecutionSchedule as an unloaded process and does
                            // nothing.
                            keyProcess.Value.IsLoaded = false;
                            keyProcess.Value.Schedule.Stop();

                            AddProcessLogEntry(ProcessLogEntry.NewEntry(keyProcess.Value.Settings["IdThread"].ToString(), ProcessLogEntryType.Stop));
                        }
                    }
                    _eventLog.WriteLog(EventType.Info, "Worker.Stop(Scheduler)");
                }
                catch (Exception ex)
                {
                    _eventLog.WriteLog(EventType.Error, "Worker.Stop(Scheduler)", ex);
                }
                //*******Destruir instancias*******
                try
                {
                    foreach (KeyValuePair<string, Process> keyProcess in _threadsList)
                    {
                        if (keyProcess.Value != null && keyProcess.Value.Instance != null && keyProcess.Value.IsLoaded && keyProcess.Value.Schedule != null)
                            keyProcess.Value.Instance = null;
                    }
                    _eventLog.WriteLog(EventType.Info, "Worker.Stop(Instance)");
                }
                catch (Exception ex)
                {
                    _eventLog.WriteLog(EventType.Error, "Worker.Stop(Instance)", ex);
                }
            }
            //*******Detener el hilo del Worker*******
            try
            {
                // If Start never ran, _thread is null, and the resulting exception is only logged.
                // The field is cleared after an abort, and Stop returns true whatever failed along
                // the way.
                if (_thread.IsAlive && _thread.ThreadState == System.Threading.ThreadState.Running)
                {
                    _eventLog.WriteLog(EventType.Info, "Worker.Stop(main)");
                    _thread.Abort();
                }
                _thread = null;
            }
            catch (Exception ex)
            {
                _eventLog.WriteLog(EventType.Error, "Worker.Stop(main)", ex);
            }
            return true;
        }


        /// <summary>
        /// Actualización de los hilos del Worker según la configuración cargada: agrega los nuevos, actualiza los modificados y detiene los eliminados.
        /// </summary>
        public virtual bool CheckUpdateThreadSettings()
        {
            // Existing IdThreads are updated only when the new ProcessDateTime is later than the
            // stored one. New enabled IdThreads are built through SetConfigNewProcess. Running
            // processes whose IdThread is gone or now disabled are stopped and removed. Thread
            // settings are loaded from the source only when the held collection is null or empty.
            bool response = false;

            if (IsConfigSettings)
                return response;

            IsConfigSettings = true;

            _eventLog.WriteLog(EventType.Info, "Worker.CheckUpdateConfigSettings()");
            // The ConfigUpdated entry is logged before any work, and a second one with Time is
            // logged at the end. Reports can then show both that a reconciliation ran and how long
            // it took.
            AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.ConfigUpdated));
            Stopwatch sw = new Stopwatch();
            sw.Start();
            FluxResult fluxResult = new FluxResult(GetCurrentMethod());

            Dictionary<string, Dictionary<string, object>> dicsThreadParameters = new Dictionary<string, Dictionary<string, object>>();
            try
            {
                if (_configManager.ThreadSettings == null || _configManager.ThreadSettings.Count < 1)
                {
                    dicsThreadParameters = _configManager.LoadThreadSettings();
                    fluxResult = _configManager.Result;
                }
                else
                {
                    dicsThreadParameters = _configManager.ThreadSettings;
                }
                if (!fluxResult.HasError)
                {
                    //****Nuevos o actualizados*****
                    if (dicsThreadParameters != null && dicsThreadParameters.Keys.Count > 0)
                    {
                        _eventLog.WriteLog(EventType.Trace, "CheckUpdateThreadSettings.Load()", null, string.Format("Cargando: {0} hilos", dicsThreadParameters.Count));

                        Dictionary<string, object> tempCurrentProcess = null;
                        bool setAsNew = false;

                        foreach (KeyValuePair<string, Dictionary<string, object>> dic in dicsThreadParameters)
                        {

                            //Instanciar
                            tempCurrentProcess = new Dictionary<string, object>(dic.Value);
                            setAsNew = true;

                            // Each settings entry is matched against every running process by
                            // IdThread, so the cost grows with both counts.
                            foreach (KeyValuePair<string, Process> proc in _threadsList)
                            {
                                if (tempCurrentProcess["IdThread"].ToString() == proc.Value.Settings["IdThread"].ToString())
                                {
                                    setAsNew = false;
                                    // Convert.ToDateTime turns null into DateTime.MinValue, so a
                                    // stored null never blocks an update, while unparsable text
                                    // throws and ends the whole reconciliation. Equal times leave
                                    // the process unchanged, and only a strictly later new time
                                    // triggers the update.
                                    if (DateTime.Compare(Convert.ToDateTime(proc.Value.Settings["ProcessDateTime"]), Convert.ToDateTime(tempCurrentProcess["ProcessDateTime"])) < 0)
                                    {
                                        // Only the manager-side settings, queues and schedule are
                                        // refreshed. The running instance is not recreated, so the
                                        // settings copy it received when it was built stay as they
                                        // were.
                                        proc.Value.Settings = new Dictionary<string, object>(dic.Value);

                                        AddProcessLogEntry(ProcessLogEntry.NewEntry(proc.Value.Settings["IdThread"].ToString(), ProcessLogEntryType.ConfigUpdated));
                                        
                                        _eventLog.WriteLog(EventType.Trace, "CheckThreadSettings.Load()", null, "Lista de parámetros", null, proc.Value.Settings);

                                        // A process whose instance could not be created stays not loaded.
                                        proc.Value.IsLoaded = proc.Value.Instance != null;

                                        if (proc.Value.Settings["InputQueueName"] != null)
                                        {
                                            fluxResult = _queueManager.AddQueue(proc.Value.Settings["InputQueueName"].ToString());
                                            if (fluxResult.HasError)
                                            {
                                                _eventLog.WriteLog(EventType.Error, "CheckThreadSettings.LoadQueues()", fluxResult.Exception, string.Format("Problema cargando cola {0}", proc.Value.Settings["InputQueueName"].ToString()));
                                            }
                                        }
                                        if (proc.Value.Settings["ErrorQueueName"] != null)
                                        {
                                            fluxResult = _queueManager.AddQueue(proc.Value.Settings["ErrorQueueName"].ToString());
                                            if (fluxResult.HasError)
                                            {
                                                _eventLog.WriteLog(EventType.Error, "CheckThreadSettings.LoadQueues()", fluxResult.Exception, string.Format("Problema cargando cola {0}", proc.Value.Settings["ErrorQueueName"].ToString()));
                                            }
                                        }
                                        if (!proc.Value.Settings.ContainsKey("Parameters"))
                                            proc.Value.Settings.Add("Parameters", null);

                                        proc.Value.Settings["Parameters"] = SetProcessParameters(proc.Value.Settings);

                                        if (proc.Value.Settings["OutputConditionsDataType"] != null)
                                        {
                                            // Same parsing as in SetConfigNewProcess. Add is safe
                                            // here because Settings was just replaced with a fresh
                                            // copy of the source entry.
                                            List<KeyValuePair<string, List<OutputCondition>>> outputConditions = Outputs.NewListOutputConditions();
                                            try
                                            {
                                                if (proc.Value.Settings["OutputConditionsDataType"].ToString().Contains(StorageDataType.json.ToString()) && proc.Value.Settings.ContainsKey("OutputConditionsJSON") && proc.Value.Settings["OutputConditionsJSON"] != null)
                                                {
                                                    outputConditions = Outputs.DeserializeOutputConditionsFromJSON(proc.Value.Settings["OutputConditionsJSON"].ToString());
                                                }
                                                else
                                                {
                                                    if (proc.Value.Settings["OutputConditionsDataType"].ToString().Contains(StorageDataType.xml.ToString()) && proc.Value.Settings.ContainsKey("OutputConditionsXML") && proc.Value.Settings["OutputConditionsXML"] != null)
                                                    {
                                                        outputConditions = Outputs.DeserializeOutputConditionsFromXML(proc.Value.Settings["OutputConditionsXML"].ToString());
                                                    }
                                                }
                                                if (outputConditions != null)
                                                {
                                                    foreach (KeyValuePair<string, List<OutputCondition>> oc in outputConditions)
                                                    {
                                                        fluxResult = _queueManager.AddQueue(oc.Key);
                                                        if (fluxResult.HasError)
                                                        {
                                                            _eventLog.WriteLog(EventType.Error, "ThreadSettings.LoadQueues()", fluxResult.Exception, string.Format("Problema cargando cola {0}", oc.Key));
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception excOutputConditions)
                                            {
                                                _eventLog.WriteLog(EventType.Error, "ThreadSettings.LoadOutputConditions()", excOutputConditions);
                                            }
                                            proc.Value.Settings.Add("OutputConditions", outputConditions);
                                        }
                                        else
                                        {
                                            proc.Value.Settings.Add("OutputConditions", null);
                                        }

                                        // The new schedule's values are copied into the existing
                                        // Schedule instead of replacing it, so the OnSchedule
                                        // subscription made at load time stays attached. Id is
                                        // copied too, and it must keep matching IdThread for
                                        // OnScheduleElapsed.
                                        Schedule schedule = Process.GetSchedule(proc.Value.Settings);
                                        // A process that failed to load has no schedule to update.
                                        if (proc.Value.Schedule != null)
                                        {
                                            proc.Value.Schedule.DailyEvery = schedule.DailyEvery;
                                            proc.Value.Schedule.DailyFrequency = schedule.DailyFrequency;
                                            proc.Value.Schedule.DayNumber = schedule.DayNumber;
                                            proc.Value.Schedule.EndDate = schedule.EndDate;
                                            proc.Value.Schedule.EndingAt = schedule.EndingAt;
                                            proc.Value.Schedule.Every = schedule.Every;
                                            proc.Value.Schedule.Frequency = schedule.Frequency;
                                            proc.Value.Schedule.Id = schedule.Id;
                                            proc.Value.Schedule.Index = schedule.Index;
                                            proc.Value.Schedule.OnceAt = schedule.OnceAt;
                                            proc.Value.Schedule.StartDate = schedule.StartDate;
                                            proc.Value.Schedule.StartingAt = schedule.StartingAt;
                                            proc.Value.Schedule.Restart();
                                        }

                                        // Restart and Ready are logged even for a process with no
                                        // schedule.
                                        AddProcessLogEntry(ProcessLogEntry.NewEntry(proc.Value.Settings["IdThread"].ToString(), ProcessLogEntryType.Restart));
                                        AddProcessLogEntry(ProcessLogEntry.NewEntry(proc.Value.Settings["IdThread"].ToString(), ProcessLogEntryType.Ready));
                                    }
                                }
                            }
                            // As in Start(), a disabled thread is not loaded.
                            if (setAsNew && IsEnabled(tempCurrentProcess))
                            {
                                //Proceso fue leido, pero no está en el diccionario de ejecución
                                Process currentProcess = new Process();
                                currentProcess.IsLoaded = false;

                                SetConfigNewProcess(ref currentProcess, tempCurrentProcess);
                            }

                        }
                    }


                    //****Eliminados****
                    


                    Dictionary<string, object> tempCurrentProcessToRemove = null;

                    // Removal walks the dictionary by index with ElementAt, because removing
                    // entries while enumerating with foreach would invalidate the enumerator.
                    bool stillExist = false;


                    for (int i = 0; i < _threadsList.Count; i++)
                    {
                        stillExist = false;
                        if (_threadsList.ElementAtOrDefault(i).Value == null)
                        {
                            continue;
                        }

                        // With no settings at all, nothing sets stillExist, so every running
                        // process is stopped and removed.
                        if (!(dicsThreadParameters == null || dicsThreadParameters.Keys.Count <= 0))
                        {
                            foreach (KeyValuePair<string, Dictionary<string, object>> dic in dicsThreadParameters)
                            {
                                //Instanciar
                                tempCurrentProcessToRemove = new Dictionary<string, object>(dic.Value);


                                // A thread now disabled is stopped as a removed one.
                                if (tempCurrentProcessToRemove["IdThread"].ToString() == _threadsList.ElementAt(i).Value.Settings["IdThread"].ToString()
                                    && IsEnabled(tempCurrentProcessToRemove))
                                {
                                    stillExist = true;
                                }
                            }
                        }
                        if (!stillExist)
                        {
                            //ya no está el proceso: Detener
                            try
                            {
                                // The process is unloaded first, its schedule stopped and its
                                // instance dropped before removal. A tick in progress then finds
                                // it unloaded, and no further ticks arrive.
                                string idThread = _threadsList.ElementAt(i).Value.Settings["IdThread"].ToString();

                                _threadsList.ElementAt(i).Value.IsLoaded = false;
                                _threadsList.ElementAt(i).Value.Schedule?.Stop();
                                _threadsList.ElementAt(i).Value.Instance = null;
                                _threadsList.Remove(idThread);
                                

                                AddProcessLogEntry(ProcessLogEntry.NewEntry(idThread, ProcessLogEntryType.Removed));
                                // Removal shifts later entries down by one, so the index steps
                                // back. For example, removing B from A, B, C at index 1 leaves C
                                // at index 1, and the loop visits it next.
                                i--;
                                
                            }
                            catch (Exception ex)
                            {
                                _eventLog.WriteLog(EventType.Error, "CheckThreadSettings.RemoveProcess()", ex, string.Format("ClassName: {0}", _threadsList.ElementAt(i).Value.Settings["ProcessClassName"].ToString()));
                            }
                        }
                    }
                }
                else
                {
                    _eventLog.WriteLog(EventType.Error, "CheckThreadSettings.Load()", _configManager.Result.Exception);
                }
                sw.Stop();
                AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.ConfigUpdated, "Time", sw.ElapsedMilliseconds));

                EventArgs ev = new EventArgs();
                if (OnProcessConfigChange != null)
                    OnProcessConfigChange(this, ev);

                response = true;
            }
            catch (Exception ex)
            {
                sw.Stop();
                AddProcessLogEntry(ProcessLogEntry.NewEntry(null, ProcessLogEntryType.ConfigUpdated, ex, "Time", sw.ElapsedMilliseconds));
                _eventLog.WriteLog(EventType.Error, "CheckUpdateConfigSettings()", ex);
            }
            finally
            {
                // Cleared in finally, so an exception during reconciliation does not block later
                // calls.
                IsConfigSettings = false;
            }
            return response;
        }
        #endregion

        /// <summary>
        /// Saves worker, thread and queue settings to file through the config manager. The first
        /// exception stops the remaining saves and is returned inside the FluxResult rather than
        /// thrown.
        /// </summary>
        public FluxResult SaveConfigToFile()
        {
            FluxResult res = new FluxResult("SaveConfigToFile()");
            try
            {
                if (_configManager != null)
                {
                    _configManager.SaveWorkerSettings(WorkerSettingsSourceMode.File);
                    _configManager.SaveThreadSettings(WorkerSettingsSourceMode.File);
                    _configManager.SaveQueueSettings(WorkerSettingsSourceMode.File);
                }

            }
            catch (System.Exception ex)
            {
                res = new FluxResult("SaveConfigToFile()", ex);
            }
            return res;
        }

        /// <summary>
        /// Replaces the dictionary without applying it. A null argument is ignored, and
        /// SetWorkerSettings or CheckUpdateWorkerSettings applies the new values.
        /// </summary>
        public void AssignWorkerSettings(Dictionary<string,object> dic)
        {
            if(dic != null)
            _configManager.WorkerSettings = dic;
        }

        /// <summary>
        /// A non-empty replacement is used by the next Start or CheckUpdateThreadSettings instead
        /// of loading from the source. A null argument is ignored.
        /// </summary>
        public void AssignThreadSettings(Dictionary<string,Dictionary<string,object>> dicOfDics)
        {
            if (dicOfDics != null)
                _configManager.ThreadSettings = dicOfDics;
        }
        /// <summary>
        /// Only stores the queue settings in the config manager. A null argument is ignored, and
        /// queues already registered are left as they are.
        /// </summary>
        public void AssignQueueSettings(Dictionary<string,Dictionary<string,object>> dicOfDics)
        {
            if (dicOfDics != null)
                _configManager.QueueSettings = dicOfDics;
        }

        
    }
}
