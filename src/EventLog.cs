/*
 * Records application events as EventLogEntry objects and sends each one to the stores that the
 * configured storage type selects: an Azure table, a stored procedure called through a database
 * access object, a daily text file under a base folder, or the last two together when the type's
 * name contains both words. The many WriteLog and WriteLogAsync overloads only fill in defaults
 * from the instance's identity properties and pass everything to one 21-parameter WriteLogAsync.
 * That method builds the entry, its hash and its table keys, then hands the entry to a private
 * writer. The writer stores the entry only when Recordable is 1 and turns any exception thrown
 * while storing into a null result. Either way, it then appends the entry to a queue of the last
 * 1000 entries and raises OnEventLogWrited. The constructor must finish setting up the table and
 * the database access before the first write, because it logs its own creation unless silent is
 * set.
 */
namespace MIROLIX.Flux
{
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Table;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Xml;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// One instance carries a fixed identity (worker, process, thread, server, user, owner) that
    /// the overloads stamp on each entry. The properties are read at every call, so changing one
    /// after construction affects only later entries.
    /// </summary>
    public class EventLog
    {
        /// <summary>
        /// These are set only when the storage type is exactly AzureTableStorage. The write path
        /// uses table only under that same exact check, so for every other type they stay null and
        /// are never read.
        /// </summary>
        CloudStorageAccount eventLogStorageAccount;
        CloudTableClient tableClient;
        CloudTable table;

        #region Event
        /// <summary>
        /// Handlers receive the logging instance as sender and the entry just processed inside the
        /// event args.
        /// </summary>
        public delegate void EventLogEventHandler(
            object sender, EventLogEventArgs e);
        /// <summary>
        /// Raised once per write from the writer's finally block, after the entry has joined
        /// lastEventLog. It fires for entries that were not stored, or whose storage failed, just
        /// as for stored ones.
        /// </summary>
        public event EventLogEventHandler OnEventLogWrited;
        #endregion

        /// <summary>
        /// Compared exactly against AzureTableStorage, but by name substring against Database and
        /// File, so a single value can route an entry to more than one store.
        /// </summary>
        private EventLogStorageType eventLogStorageType;
        private IDatabaseAccess databaseAccess;
        /// <summary>
        /// Chooses the payloads handed to the stored procedure by name substring: a name containing
        /// json fills the JSON argument, a name containing xml fills the XML argument, and an
        /// argument whose word is absent is passed as null.
        /// </summary>
        private StorageDataType eventLogStorageDataType;
        /// <summary>
        /// Base folder for the File store; each day's file goes into year, month and day subfolders
        /// beneath it.
        /// </summary>
        private string currentFolder;
        private string eventLogName;
        /// <summary>
        /// Command name given to the database access on every database write. It is read at write
        /// time, so setting the property changes all later writes.
        /// </summary>
        private string eventLogDatabaseStoredProcedure;

        /// <summary>
        /// Defaults for the identity columns of every entry. The overloads read these at call time
        /// and pass them explicitly to the core WriteLogAsync.
        /// </summary>
        public string IdWorker { get; set; }
        public string WorkerName { get; set; }
        public int InstanceNumber { get; set; }
        public string IdThread { get; set; }
        public string IdProcess { get; set; }
        public string ProcessName { get; set; }
        public string ServerName { get; set; }
        public short IsEmulated { get; set; }
        public string EnviromentEvent { get; set; }
        /// <summary>
        /// Replaced for a single entry by UserIdentity.UserId in the overloads that take a
        /// UserIdentity; the instance value itself is left unchanged.
        /// </summary>
        public string IdUser { get; set; }
        public string UserName { get; set; }
        public string OwnerCode { get; set; }
        /// <summary>
        /// Shared buffer of recent entries. The writer locks on this queue object while changing
        /// it, and Queue is not safe for concurrent use, so code reading it from another thread
        /// should take the same lock to see a consistent queue.
        /// </summary>
        public Queue<EventLogEntry> lastEventLog { get; set; }
        /// <summary>
        /// Passed as the entry's Recordable flag by every overload. Only the value 1 makes the
        /// writer store an entry; any other value still queues the entry, raises the event and
        /// returns a fresh id.
        /// </summary>
        public short IsRecordable { get; set; }

        /// <summary>
        /// Any exception from parsing the connection string or creating the table escapes the
        /// constructor, wrapped in an AggregateException where it comes through Wait. Once
        /// construction succeeds, storage failures during writes surface only as a null result,
        /// never as an exception.
        /// </summary>
        public EventLog(
            string idWorker,
            int instanceNumber,
            string workerName,
            string idProcess,
            string processName,
            string idThread,
            string serverName,
            string idUser,
            string userName,
            string ownerCode,
            short isEmulated,
            EventLogStorageType storageType,
            StorageDataType eventLogDataType,
            string eventLogStorageConnectionString,
            IDatabaseAccess dbAccess,
            string currentFolderStorage,
            short isRecordable = 1,
            string enviromentEvent = "dev",
            string eventLogName = "FluxEventLog",
            string eventLogDatabaseStoredProcedure = "spflux_eventlog_insert",
            bool silent = false)
        {

            // All identity and configuration fields are assigned before the stores are prepared
            // and before the final WriteLog call, because that call reads them to build the first
            // entry.
            this.eventLogStorageDataType = eventLogDataType;
            this.eventLogStorageType = storageType;
            this.IdWorker = idWorker;
            this.WorkerName = workerName;
            this.IdProcess = idProcess;
            this.ProcessName = processName;
            this.ServerName = serverName;
            this.IsEmulated = isEmulated;
            this.IsRecordable = isRecordable;
            this.EnviromentEvent = enviromentEvent;
            this.IdUser = idUser;
            this.UserName = userName;
            this.OwnerCode = ownerCode;
            this.InstanceNumber = instanceNumber;
            this.IdThread = idThread;
            this.eventLogName = eventLogName;
            this.eventLogDatabaseStoredProcedure = eventLogDatabaseStoredProcedure;
            // Holds the last 1000 entries; the write path drops the oldest beyond that.
            lastEventLog = new Queue<EventLogEntry>(1000);

            currentFolder = currentFolderStorage;

            // Only the exact AzureTableStorage value opens a table; for every other type the
            // connection string is not looked at.
            if (storageType == EventLogStorageType.AzureTableStorage)
            {
                /// Create cloud storage.
                eventLogStorageAccount =
                    CloudStorageAccount.Parse(eventLogStorageConnectionString);
                /// Create CLIENT!
                tableClient = eventLogStorageAccount.CreateCloudTableClient();

                /* Ahora se trata de averiguar si existe la tabla de logs...
                 * ----------------------------------------------------------
                 */
                table = tableClient.GetTableReference(this.eventLogName);
                /// Solo la creamos si no existe...
                table.CreateIfNotExistsAsync().Wait();
            }
            // databaseAccess is kept for every type whose name contains "Database", as the write
            // path reads it for those; the DatabaseAccess property can replace it afterwards.
            if (storageType.ToString().IndexOf(EventLogStorageType.Database.ToString()) > -1)
            {
                this.databaseAccess = dbAccess;
            }
            // This runs last so the table already exists and databaseAccess is already set when
            // the announcement is stored. The returned task is not awaited, so with table storage
            // the insert may still be running when the constructor returns, and a failure yields
            // only a null result that nothing reads.
            if (!silent)
                WriteLog(EventType.Info, "EventLogNewInstance()",
                    "Nueva instancia de log de sucesos.");

        }

        /// <summary>
        /// Only the constructor uses this name, to pick the table. Setting it later changes the
        /// stored name, but table keeps pointing at the table opened during construction.
        /// </summary>
        public string EventLogName { get => eventLogName; set => eventLogName = value; }
        /// <summary>
        /// Read on every database write, so a new procedure name takes effect with the next entry.
        /// </summary>
        public string EventLogDatabaseStoredProcedure { get => eventLogDatabaseStoredProcedure; set => eventLogDatabaseStoredProcedure = value; }
        /// <summary>
        /// A replacement access object takes effect on the next database write. It is used only
        /// when the storage type's name contains Database.
        /// </summary>
        public IDatabaseAccess DatabaseAccess { get => databaseAccess; set => databaseAccess = value; }

        /// <summary>
        /// Shortest form: it logs only the event type and the calling class. Description is
        /// therefore null and contributes nothing to the entry's hash.
        /// </summary>
        public async Task<string> WriteLogAsync(
                    EventType eventType,
                    string classEvent)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    null,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
                    );
        }
        /// <summary>
        /// Same as the two-argument form, but the user columns come from userIdentity. A null
        /// userIdentity throws NullReferenceException while the arguments are evaluated, and this
        /// async method reports that through its returned task.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                UserIdentity userIdentity)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    null,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
                    );
        }
        /// <summary>
        /// Returns the core method's task without awaiting it. Only the table insert awaits
        /// anything, so for database and file stores the whole write has already finished when the
        /// task is handed back. Callers who need the id must await the task.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    null,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }
        /// <summary>
        /// Non-awaiting form with a per-call user. Unlike the async forms, a null userIdentity
        /// makes this call throw NullReferenceException directly instead of returning a faulted
        /// task.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    null,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }
        /// <summary>
        /// Overrides the process id, process name, owner code and thread id for this one entry,
        /// while worker, server, instance and user still come from the instance. The argument order
        /// here is processId, processName, ownerCode, threadId, which differs from the core
        /// method's order.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                string processId,
                                string processName,
                                string ownerCode,
                                string threadId)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    null,
                    null,
                    null,
                    null,
                    ownerCode,
                    this.IdWorker,
                    this.WorkerName,
                    processId,
                    processName,
                    this.InstanceNumber,
                    threadId,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }
        /// <summary>
        /// Per-call process and thread context combined with a per-call user. These overrides never
        /// modify the instance properties.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                string processId,
                                string processName,
                                string ownerCode,
                                string threadId,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    null,
                    null,
                    null,
                    null,
                    ownerCode,
                    this.IdWorker,
                    this.WorkerName,
                    processId,
                    processName,
                    this.InstanceNumber,
                    threadId,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }
        /// <summary>
        /// Exception form: the exception's Message becomes the description, the exception object
        /// itself is stored as InfoObject, and its Source and StackTrace fill their own columns.
        /// With ex null, all four stay null and the entry looks like one from the two-argument
        /// form.
        /// </summary>
        public async Task<string> WriteLogAsync(EventType eventType, string classEvent, Exception ex)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    (ex != null) ? ex.Message : null,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                    );
        }
        /// <summary>
        /// Exception form with a per-call user. Because InfoObject holds the whole exception, the
        /// JSON and XML payloads sent to the database include the serialized exception.
        /// </summary>
        public async Task<string> WriteLogAsync(
                EventType eventType,
                string classEvent,
                Exception ex,
                UserIdentity userIdentity)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    (ex != null) ? ex.Message : null,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                    );
        }
        /// <summary>
        /// Non-awaiting exception form. The call WriteLog(type, cls, null) does not compile,
        /// because null fits this overload, the string-description overload and the UserIdentity
        /// overload; cast the null to choose one.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    (ex != null) ? ex.Message : null,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
               );
        }
        /// <summary>
        /// Non-awaiting exception form with a per-call user. The exception's Message is used as the
        /// description, so any other text must go through an overload that takes textDescription.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    (ex != null) ? ex.Message : null,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
               );
        }
        /// <summary>
        /// Like the exception form, but textDescription replaces ex.Message as the description. The
        /// message is then kept only inside InfoObject, not in a column of its own.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Adds a per-call user to the description-plus-exception form. ex may be null, in which
        /// case Source, StackTrace and InfoObject stay null and only the text is recorded.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                UserIdentity userIdentity)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Non-awaiting description-plus-exception form. Description is part of the entry's hash
        /// and partition key, so text that varies from call to call, for example with embedded ids,
        /// spreads otherwise identical events across partitions.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Non-awaiting description-plus-exception form with a per-call user. The user id is part
        /// of the hash, so the same event logged for two users gets two different partition keys.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Description and exception with per-call process, owner and thread values. The owner code
        /// and the thread id feed the hash; the process id and the process name do not.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                string processId,
                                string processName,
                                string ownerCode,
                                string threadId)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    null,
                    null,
                    ownerCode,
                    this.IdWorker,
                    this.WorkerName,
                    processId,
                    processName,
                    this.InstanceNumber,
                    threadId,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Per-call process context and a per-call user together. The worker, instance, server,
        /// emulation and recordable values still come from the instance.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                string processId,
                                string processName,
                                string ownerCode,
                                string threadId,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    null,
                    null,
                    ownerCode,
                    this.IdWorker,
                    this.WorkerName,
                    processId,
                    processName,
                    this.InstanceNumber,
                    threadId,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Adds keywords, which the core method flattens into the KeyWords text. Keywords are not
        /// part of the hash.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Keyword form with a per-call user. The flattening turns every keyword value into text,
        /// so the values lose their types in KeyWords.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                UserIdentity userIdentity)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Non-awaiting keyword form. Each keyword value goes through string.Format, so a null
        /// value gives the key followed by a colon and nothing more, and a nested object gives its
        /// ToString text.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Non-awaiting keyword form with a per-call user. The dictionary is enumerated before the
        /// first await in the write path, so it can be reused once this call returns.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Adds paramsEvent, which is stored by reference as EventParameters and stays attached to
        /// the queued entry, so later changes to the same dictionary are visible there.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                Dictionary<string, object> paramsEvent)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    paramsEvent,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Keywords, parameters and a per-call user. The user's name is stored, but only the user
        /// id affects the hash.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                Dictionary<string, object> paramsEvent,
                                UserIdentity userIdentity)
        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    paramsEvent,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Non-awaiting form with keywords and parameters. EventParameters is not part of the hash
        /// either, so entries that differ only in their parameters share a partition key.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                Dictionary<string, object> paramsEvent)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    paramsEvent,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Non-awaiting keywords-and-parameters form with a per-call user. The description and the
        /// user id are both hashed, so the same text for the same user always lands in the same
        /// partition.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                Dictionary<string, object> paramsEvent,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    paramsEvent,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Fullest form that keeps the instance user: every content argument plus per-call process,
        /// owner and thread values, given in the same order as the other process-context overloads.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                Dictionary<string, object> paramsEvent,
                                string processId,
                                string processName,
                                string ownerCode,
                                string threadId)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    paramsEvent,
                    ownerCode,
                    this.IdWorker,
                    this.WorkerName,
                    processId,
                    processName,
                    this.InstanceNumber,
                    threadId,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }
        /// <summary>
        /// Fullest convenience form, adding a per-call user. Only the worker id and name, the
        /// instance number, the server and the two flags are taken from the instance.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                Exception ex,
                                string textDescription,
                                Dictionary<string, object> keyWords,
                                Dictionary<string, object> paramsEvent,
                                string processId,
                                string processName,
                                string ownerCode,
                                string threadId,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    ex,
                    keyWords,
                    paramsEvent,
                    ownerCode,
                    this.IdWorker,
                    this.WorkerName,
                    processId,
                    processName,
                    this.InstanceNumber,
                    threadId,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    (ex != null) ? ex.Source : null,
                    (ex != null) ? ex.StackTrace : null
                );
        }

        /// <summary>
        /// Plain-text form without an exception; the source and stack trace are passed as null.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                string textDescription)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }
        /// <summary>
        /// Plain text with a per-call user, whose id and name replace the instance user for this
        /// entry only.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                string textDescription,
                                UserIdentity userIdentity)

        {
            return await this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }
        /// <summary>
        /// Non-awaiting plain-text form. The constructor uses this overload for its announcement
        /// entry.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                string textDescription)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    this.IdUser,
                    this.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }
        /// <summary>
        /// Non-awaiting plain text with a per-call user.
        /// </summary>
        public Task<string> WriteLog(
                                EventType eventType,
                                string classEvent,
                                string textDescription,
                                UserIdentity userIdentity)

        {
            return this.WriteLogAsync(
                    eventType,
                    classEvent,
                    textDescription,
                    null,
                    null,
                    null,
                    this.OwnerCode,
                    this.IdWorker,
                    this.WorkerName,
                    this.IdProcess,
                    this.ProcessName,
                    this.InstanceNumber,
                    this.IdThread,
                    this.ServerName,
                    userIdentity.UserId,
                    userIdentity.UserName,
                    this.IsEmulated,
                    this.IsRecordable,
                    null,
                    null
               );
        }

        /// <summary>
        /// Every overload ends here. It builds a new entry from the arguments, stamps it with the
        /// current UTC time, flattens the keywords, and derives the hash and table keys. It then
        /// awaits the private writer and returns that writer's result: the entry's new GUID id, or
        /// null when storing threw.
        /// </summary>
        public async Task<string> WriteLogAsync(
                                EventType eventType,
                                string classEvent,
                                string descriptionText,
                                object descriptionEvent,
                                Dictionary<string, object> keyWords,
                                Dictionary<string, object> paramsEvent,
                                string ownerCode,
                                string idWorker,
                                string workerName,
                                string idProcess,
                                string processName,
                                int instanceNumber,
                                string idThread,
                                string serverName,
                                string idUser,
                                string userName,
                                short isEmulated,
                                short isRecordable,
                                string source,
                                string stackTrace,
                                string enviromentEvent = "prod")

        {
            EventLogEntry objLogEntry = new EventLogEntry();

            objLogEntry.EventParameters = paramsEvent;
            // Recordable comes from the caller's isRecordable; every overload passes the
            // instance's IsRecordable property here.
            objLogEntry.Recordable = isRecordable;
            objLogEntry.InfoObject = descriptionEvent;
            objLogEntry.Description = descriptionText;
            objLogEntry.ClassEvent = classEvent;
            // UTC time. The file store takes its folder and file name from this value, so day
            // files roll over at UTC midnight, not local midnight.
            objLogEntry.EventDateTime = DateTime.UtcNow;
            // The enum member's name is stored as text, so renaming an EventType member changes
            // both the stored value and the hash.
            objLogEntry.EventType = eventType.ToString();
            objLogEntry.IdThread = idThread;
            objLogEntry.IdWorker = idWorker;
            objLogEntry.WorkerName = workerName;
            objLogEntry.IdProcess = idProcess;
            objLogEntry.ProcessName = processName;
            objLogEntry.IdUser = idUser;

            // Worked example: keywords {order: 42, step: pay} give order:42;step:pay, in the
            // dictionary's enumeration order. A null or empty dictionary leaves KeyWords null.
            if (keyWords != null && keyWords.Count > 0)
            {
                foreach (var kvp in keyWords)
                {
                    // The first pair starts the text and every later pair is appended after a
                    // semicolon, so there is no leading or trailing separator.
                    if (objLogEntry.KeyWords == null)
                        objLogEntry.KeyWords = string.Format("{0}:{1}", kvp.Key, kvp.Value);
                    else
                        objLogEntry.KeyWords += ";" + string.Format("{0}:{1}", kvp.Key, kvp.Value);
                }
            }

            objLogEntry.InstanceNumber = instanceNumber;
            objLogEntry.OwnerCode = ownerCode;
            objLogEntry.ServerName = serverName;
            objLogEntry.Source = source;
            objLogEntry.StackTrace = stackTrace;
            objLogEntry.UserName = userName;

            // Concatenates eleven fields with no separator and takes string.GetHashCode of the
            // result, giving a 32-bit number as text that can be negative. Different fields can
            // collide: ClassEvent A with Description BC hashes like ClassEvent AB with Description
            // C. Null fields contribute nothing. Time, keywords, process, source and stack trace
            // are left out, so a repeated event gets the same hash.
            objLogEntry.EventHash = string.Format(
                @"{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}",
                    objLogEntry.ClassEvent,
                    objLogEntry.Description,
                    objLogEntry.EventType,
                    objLogEntry.IdThread,
                    objLogEntry.IdUser,
                    objLogEntry.IdWorker,
                    objLogEntry.InstanceNumber,
                    objLogEntry.OwnerCode,
                    objLogEntry.Recordable,
                    objLogEntry.ServerName,
                    objLogEntry.WorkerName
                ).GetHashCode().ToString();

            // RowKey gets a fresh GUID, so repeated events that share a PartitionKey still have
            // distinct table keys. This GUID is separate from IdEventLog, which the writer
            // assigns.
            objLogEntry.RowKey = Guid.NewGuid().ToString();
            // Using the hash as PartitionKey groups all repeats of one event in the same table
            // partition.
            objLogEntry.PartitionKey = objLogEntry.EventHash;

            return await WriteLogAsync(objLogEntry);
        }
        /// <summary>
        /// Shared final step: assigns the id, stores the entry in each selected store in the order
        /// table, database, file, and then always queues the entry and raises the event. Its only
        /// result is the id, or null when any store threw.
        /// </summary>
        private async Task<string> WriteLogAsync(EventLogEntry objLogEntry)
        {
            string ret = null;
            try
            {
                /// Se genera el Id tempralmente porque luego sin no se ha escrito bien... no hace falta
                ///  consumir GUIDS sin necesidad.
                objLogEntry.IdEventLog = Guid.NewGuid().ToString();
                // The id is captured before anything is stored, so both a successful write and a
                // non-recordable one return it; the catch resets it to null.
                ret = objLogEntry.IdEventLog;

                // Any Recordable value other than 1, such as 0, skips every store but still
                // reaches the finally block.
                if (objLogEntry.Recordable == 1)
                {
                    // TableOperation.Insert fails when an entity with the same PartitionKey and
                    // RowKey already exists. The fresh GUID in RowKey keeps keys distinct, and any
                    // failure lands in the catch below.
                    if (eventLogStorageType == EventLogStorageType.AzureTableStorage)
                    {
                        /// Scriptura!!!
                        TableOperation insertOperation = TableOperation.Insert(objLogEntry);

                        /// SCRIPTUUUURAAAAAA!!!
                        await table.ExecuteAsync(insertOperation);
                    }
                    // Matches any type whose name contains Database, including DatabaseOrFile. The
                    // entry is sent as one stored procedure call carrying its id, type, hash, time
                    // and data type name, plus whichever payloads were built.
                    if (eventLogStorageType.ToString().IndexOf(EventLogStorageType.Database.ToString()) > -1)
                    {
                        string jsonEvent = null;
                        string xmlEvent = null;

                        // The check is Contains on the enum name, so a data type whose name
                        // includes both json and xml gets both payloads.
                        if (eventLogStorageDataType.ToString().Contains(StorageDataType.json.ToString()))
                        {
                            // The JSON payload is a compact serialization of the whole entry,
                            // including the inherited TableEntity keys and InfoObject.
                            jsonEvent = JsonConvert.SerializeObject(objLogEntry);
                        }
                        if (eventLogStorageDataType.ToString().Contains(StorageDataType.xml.ToString()))
                        {
                            // The XML payload is made by serializing the entry to JSON and
                            // converting that to an XML node with the root element Flux, so its
                            // element names follow the JSON property names.
                            string jsonToXmlEvent = JsonConvert.SerializeObject(objLogEntry);
                            XmlNode xn = JsonConvert.DeserializeXmlNode(jsonToXmlEvent, "Flux");
                            xmlEvent = xn.OuterXml;
                        }

                        // The seven values after the procedure name are passed in this fixed
                        // order, which the procedure's parameters must match. jsonEvent or
                        // xmlEvent is null when its data type was not selected.
                        this.databaseAccess.ExecuteCommand(
                            eventLogDatabaseStoredProcedure,
                            objLogEntry.IdEventLog,
                            objLogEntry.EventType,
                            objLogEntry.EventHash,
                            objLogEntry.EventDateTime,
                            eventLogStorageDataType.ToString(),
                            jsonEvent,
                            xmlEvent
                            );

                        // The database layer reports failure through Result instead of throwing.
                        // For Database it is rethrown to the outer catch, so the method returns
                        // null for it; DatabaseOrFile goes on to write the entry to the file.
                        if (databaseAccess.Result.HasError && eventLogStorageType != EventLogStorageType.DatabaseOrFile)
                        {
                            /// Lanzamos una excepción
                            throw databaseAccess.Result.Exception;
                        }

                    }
                    // Matches File and DatabaseOrFile by name. For DatabaseOrFile, the file is
                    // written after every database call, whether that call succeeded or not.
                    if (eventLogStorageType.ToString().IndexOf(EventLogStorageType.File.ToString()) > -1)
                    {
                        /// STORAGE TYPE LOCALSTORAGE
                        /// yyyy/mm/dd/eventlog_yyyy-MM-dd.txt
                        /// cada evento se añade en formato json al fichero txt del día...
                        JsonSerializerSettings jset = new JsonSerializerSettings();
                        // Settings handed to the serializer helper: indented output, and reference
                        // loops skipped instead of raising an error, following Json.NET's rules.
                        jset.Formatting = Newtonsoft.Json.Formatting.Indented;
                        jset.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

                        string jsonEvent = Core.SerializeObjectToJSON(objLogEntry, jset);

                        string localpath = currentFolder;
                        // Path example: for base folder B and an event on day 5 of month 3 of year
                        // Y, the folder is B\Y\03\05 and the file is eventlog_Y-03-05.txt. Month
                        // and day are padded to two digits, so folders sort in date order.
                        string newlocalpath = localpath + string.Format("\\{0}\\{1}\\{2}",
                            objLogEntry.EventDateTime.Year,
                            objLogEntry.EventDateTime.Month.ToString().PadLeft(2, '0'),
                            objLogEntry.EventDateTime.Day.ToString().PadLeft(2, '0')
                        );

                        // CreateDirectory creates every missing level of the year, month and day
                        // path in one call.
                        if (!System.IO.Directory.Exists(newlocalpath))
                            System.IO.Directory.CreateDirectory(newlocalpath);

                        string filename = newlocalpath + @"\"
                            + string.Format("eventlog_{0}.txt", objLogEntry.EventDateTime.ToString("yyyy-MM-dd"));

                        // The writer opens the file in append mode with UTF-8, so each write adds
                        // to the day's file and creates the file on first use.
                        using (StreamWriter sw = new StreamWriter(filename, true, Encoding.UTF8))
                        {
                            // Entries are written with nothing between them, so a day file is a
                            // run of JSON objects, not a single JSON document, and a reader must
                            // split it at object boundaries.
                            try { sw.Write(jsonEvent); }
                            catch (Exception ex) { throw ex; }
                            finally
                            {
                                /// Se cierra el fichero en cualquier forma, bien sea por excepción 
                                ///   o por finalizar el método.
                                sw.Close();
                            }

                        }
                    }
                }
            }
            catch (Exception ex0)
            {
                // Every exception from the stores ends up here, including the rethrown database
                // error, and turns the result into null. The caller gets no exception, so a null
                // return is the only sign that a write failed.
                ret = null;
                /// Nada??? Porque no nos va a importar si falla la escritura del log... 
                /// risky solution, because we lose control of the events but...
                /// porque menos es nada... digo yo
                string nocheck = ex0.Message;
            }
            finally
            {
                // This runs in the finally block, so the entry reaches lastEventLog and
                // OnEventLogWrited even when storage failed or Recordable is not 1. The queue keeps
                // the last 1000 entries; writes from several threads take turns on it.
                lock (this.lastEventLog)
                {
                    this.lastEventLog.Enqueue(objLogEntry);
                    if (this.lastEventLog.Count > 1000) this.lastEventLog.Dequeue();
                }
                // The args wrap the same entry object that was queued, so a handler that changes
                // the entry also changes the queued one.
                EventLogEventArgs ea = new EventLogEventArgs(objLogEntry);
                // The null-conditional call does nothing when no handler is attached. Handlers run
                // inside the finally block after the lock is released, on whichever thread
                // finished the write.
                OnEventLogWrited?.Invoke(this, ea);
            }

            // The GUID assigned above, or null from the catch.
            return ret;
        }



    }

    /// <summary>
    /// Carries one processed entry to OnEventLogWrited handlers. The property exposes no setter,
    /// but the entry's own properties can still be set.
    /// </summary>
    public class EventLogEventArgs : EventArgs
    {
        private EventLogEntry logEntry;

        public EventLogEventArgs(EventLogEntry eventLogEntry)
        {
            logEntry = eventLogEntry;
        }

        public EventLogEntry EventLogEntry
        {
            get { return logEntry; }
        }
    }

    // <summary>
    // Class that matches the structure stored in
    // the  Table Storage.
    //
    // This class inherits from TableEntity.
    // </summary>
    public class EventLogEntry : TableEntity
    {
        /// <summary>
        /// The writer sets this to a GUID that differs from RowKey; PartitionKey holds the same
        /// value as EventHash.
        /// </summary>
        public string IdEventLog { get; set; }
        /// <summary>
        /// Text of the 32-bit hash of the identity and message fields, doubling as PartitionKey.
        /// </summary>
        public string EventHash { get; set; }
        public string EventType { get; set; }
        public string IdWorker { get; set; }
        public string IdThread { get; set; }
        public string WorkerName { get; set; }
        public string IdProcess { get; set; }
        public string ProcessName { get; set; }
        public int InstanceNumber { get; set; }
        public string ServerName { get; set; }
        public string IdUser { get; set; }
        public string UserName { get; set; }
        public string OwnerCode { get; set; }
        public string Source { get; set; }
        public string ClassEvent { get; set; }
        /// <summary>
        /// Flattened key:value pairs joined by semicolons, or null when no keywords were given.
        /// </summary>
        public string KeyWords { get; set; }
        public string StackTrace { get; set; }
        /// <summary>
        /// Holds whatever the overloads pass as descriptionEvent: the exception, or null.
        /// </summary>
        public object InfoObject { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Only the value 1 causes the writer to store the entry.
        /// </summary>
        public Int16 Recordable { get; set; }
        /// <summary>
        /// Set to UTC by the core write method; the file store's folder and file name are derived
        /// from it.
        /// </summary>
        public DateTime EventDateTime { get; set; }
        public Dictionary<string, object> EventParameters { get; set; }


        /// <summary>
        /// Round-trips the entry through JSON into a dictionary and prints one Key: Value line for
        /// each non-null value, in Json.NET's property order. Public properties inherited from
        /// TableEntity appear along with the log fields.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strB = new StringBuilder();
            Dictionary<string, object> myObj =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(
                    JsonConvert.SerializeObject(this));

            foreach (KeyValuePair<string,object> item in myObj)
            {
                // Null values are skipped, so unset fields such as a missing stack trace produce
                // no line.
                if (item.Value != null)
                    strB.AppendLine(string.Format("{0}: {1}", item.Key, item.Value));
            }
            return strB.ToString();
        }
        /// <summary>
        /// Returns the values from the same JSON round trip, in property order and with nulls
        /// included. Nested objects and dictionaries come back as Json.NET token objects instead of
        /// their original types.
        /// </summary>
        public object[] ToArray()
        {
            Dictionary<string, object> myObj =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(
                    JsonConvert.SerializeObject(this));

            return myObj.Values.ToArray();
        }
        /// <summary>
        /// Builds a fresh dictionary on each call, so changing it does not affect the entry.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(
                    JsonConvert.SerializeObject(this));
        }


    }

    /// <summary>
    /// Per-call user for the overloads that take one. Its UserId and UserName replace the
    /// instance's IdUser and UserName for that entry only.
    /// </summary>
    public class UserIdentity
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string SessionId { get; set; }
    }

}
