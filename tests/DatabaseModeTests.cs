/*
 * Exercises the worker's database paths against an in-process server on a free loopback port,
 * which keeps its tables in a JSON data file in the test worker's folder. Each test seeds that
 * file through Database and points a DatabaseAccess, ConfigManager, EventLog or StatsManager at
 * the server. It then reads the tables back from the same file with Rows to check what was
 * written. Tests of an unreachable database instead aim a connection string at a port from
 * TestWorker.FreePort and check that the error lands in Result while files still serve. The nested
 * using blocks dispose the Database first, so the server is stopped before TestWorker.Dispose
 * deletes every file named after the worker, the data file included.
 */
using BackEnd.Stubs.SqlServer;
using MIROLIX.Flux;
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Runtime;
using MIROLIX.Flux.Stats;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class DatabaseModeTests
    {
        /// <summary>
        /// The SQL Server stand-in, started in-process on a free port over a data file of the test's worker.
        /// </summary>
        private sealed class Database : IDisposable
        {
            /// <summary>
            /// Named after the worker, so TestWorker.Dispose deletes it together with the worker's
            /// other files.
            /// </summary>
            public readonly string DataFile;
            public readonly SqlServerStandIn Server;

            /// <summary>
            /// Writes the seed tables, starts the server over them and stores the connection string
            /// on the worker. The Database therefore has to exist before worker.Start(), which
            /// passes that string to CreateWorker.
            /// </summary>
            public Database(TestWorker worker, JObject tables)
            {
                DataFile = Path.Combine(worker.Folder, worker.Name + "_db.json");
                File.WriteAllText(DataFile, tables.ToString());
                Server = new SqlServerStandIn(DataFile);
                // Started with 0, and every connection string afterwards is built from
                // Server.Port, not from a fixed number.
                Server.Start(0);
                worker.ConnectionString = ConnectionString(Server.Port);
            }

            /// <summary>
            /// Puts the port after a comma in the Server value. With Connect Timeout=5, a test
            /// aimed at a closed port waits about five seconds before its error.
            /// </summary>
            public static string ConnectionString(int port)
            {
                return string.Format("Server=127.0.0.1,{0};User ID=backend;Password=backend;Encrypt=false;Connect Timeout=5", port);
            }

            public DatabaseAccess Access()
            {
                // A new DatabaseAccess per call; each test reads Result from the instance it made.
                return new DatabaseAccess { ConnectionString = ConnectionString(Server.Port) };
            }

            public List<JObject> Rows(string table)
            {
                // Rereads the whole file on each call, so rows written since the last call show
                // up. A table that was never written gives an empty list instead of null, which
                // lets Assert.Empty and Assert.Single work on it.
                JToken rows = JObject.Parse(File.ReadAllText(DataFile))[table];
                return rows == null ? new List<JObject>() : rows.Cast<JObject>().ToList();
            }

            public void Dispose()
            {
                // Only stops the server; the data file is left for TestWorker.Dispose.
                Server.Stop();
            }
        }

        /// <summary>
        /// The day's file of the log's first entry: folder\yyyy\MM\dd\eventlog_yyyy-MM-dd.txt.
        /// </summary>
        private static string DayFile(string folder, EventLog eventLog)
        {
            // Takes the date from lastEventLog.Peek(); the tests call this after one write per
            // log, so that is the entry just written. The formats pad with zeros, so month 3 and
            // day 5 give folder\yyyy\03\05\eventlog_yyyy-03-05.txt.
            DateTime date = eventLog.lastEventLog.Peek().EventDateTime;
            return Path.Combine(folder, date.ToString("yyyy"), date.ToString("MM"), date.ToString("dd"), "eventlog_" + date.ToString("yyyy-MM-dd") + ".txt");
        }

        [Fact]
        public void WorkerInDatabaseModeLoadsItsSettingsAndBinaryPlugInAndWritesEventsAndStatsRows()
        {
            using (TestWorker worker = new TestWorker())
            {
                // Queue names carry the worker's name, so the output queue's folder under
                // worker.Folder is removed by TestWorker.Dispose.
                string input = worker.Name + "in", output = worker.Name + "out";
                // Settings, event log storage and stats reporting all go to the database in this
                // test.
                foreach (var setting in new[] { "SettingsSourceMode", "EventLogStorageType", "StatsReportMode" })
                    worker.WorkerSettings[setting] = "Database";
                // json storage is why event rows are checked below through their JSONData text.
                worker.WorkerSettings["StorageDataType"] = "json";
                // The output conditions map the output queue to null, which sends every message
                // there, as the single file in the output folder later shows.
                Dictionary<string, object> thread = worker.Thread("1", input, null, "{\"" + output + "\":null}");
                // With binarydb the plug-in is taken from the AssemblyBinary row whose IdAssembly
                // matches, here 7; that row holds the bytes of this test assembly, which contains
                // TestProcess.
                thread["AssemblyTypeReading"] = "binarydb";
                thread["AssemblyLocation"] = "plugin.dll";
                thread["IdAssembly"] = "7";
                // The same worker name and instance 1 as on the WorkerSettings row and as Start
                // passes to CreateWorker.
                thread["WorkerName"] = worker.Name;
                thread["InstanceNumber"] = 1;
                // One JSON array of rows per table. The worker settings go in as a serialized
                // string in ParametersJSONData, not as an object; the input queue lives in memory,
                // and the output queue writes files to a folder named after it.
                JObject tables = new JObject
                {
                    { "WorkerSettings", new JArray(new JObject { { "WorkerName", worker.Name }, { "InstanceNumber", 1 }, { "ParametersDataType", "json" }, { "ParametersJSONData", JsonConvert.SerializeObject(worker.WorkerSettings) } }) },
                    { "ThreadSettings", new JArray(JObject.FromObject(thread)) },
                    { "Queues", new JArray(new JObject { { "QueueName", input }, { "QueueType", "Memory" }, { "ParametersDataType", null } },
                                           new JObject { { "QueueName", output }, { "QueueType", "FileSystem" }, { "Location", output } }) },
                    { "AssemblyBinary", new JArray(new JObject { { "IdAssembly", "7" }, { "AssemblyBinary", Convert.ToBase64String(File.ReadAllBytes(typeof(TestProcess).Assembly.Location)) } }) }
                };
                // Created before worker.Start(), which reads the worker.ConnectionString that this
                // constructor sets.
                using (Database database = new Database(worker, tables))
                {
                    List<MessageToWorkerEventArgs> notified = new List<MessageToWorkerEventArgs>();
                    // The handler is attached as soon as Start returns, before any message is sent
                    // through the client, so no notification can arrive before it.
                    worker.Start().OnMessageToWorker += (sender, e) => notified.Add(e);
                    // IsLoaded shows that the plug-in was built from the database row.
                    Assert.True(worker.Worker.ProcessThreadList["1"].IsLoaded);

                    // Three requests in order on one connection, each waiting for its answer. The
                    // message is queued, thread 1 is forced to run so TestProcess sees Action
                    // Notify, and then a stats report is forced so the stats rows exist before the
                    // reads below.
                    using (WorkerClient client = new WorkerClient(worker.Port))
                    {
                        Assert.Equal("OK", (string)client.Send(WorkerRequestType.MessageToQueue, "QueueName", input, "Message", "{\"Id\":\"m1\",\"Body\":{\"Action\":\"Notify\"}}")["ResponseCode"]);
                        Assert.Equal("OK", (string)client.Send(WorkerRequestType.ForceExecutionThread, "IdThread", "1")["ResponseCode"]);
                        Assert.Equal("OK", (string)client.Send(WorkerRequestType.ForceReportStats)["ResponseCode"]);
                    }

                    // Notify makes TestProcess call SendMessageToWorker, which arrives here
                    // through OnMessageToWorker carrying the same message.
                    Assert.Equal("m1", Assert.Single(notified).Message.Id);
                    Assert.Single(Directory.GetFiles(Path.Combine(worker.Folder, output)));
                    Assert.Contains(database.Rows("EventLog"), r => (string)r["EventType"] == "Info" && ((string)r["JSONData"]).Contains("Worker.Start()"));
                    Assert.Equal("1", (string)Assert.Single(database.Rows("ThreadStats"))["IdThread"]);
                    Assert.Equal(worker.Name, (string)Assert.Single(database.Rows("WorkerStats"))["WorkerName"]);
                    // EndAction_Count of 1 matches the single forced run over one message.
                    Assert.Contains(database.Rows("ThreadStatsDetail"), r => (string)r["StatName"] == "EndAction_Count" && (string)r["StatValue"] == "1");
                    Assert.Contains(database.Rows("WorkerStatsDetail"), r => (string)r["StatName"] == "Count");
                }
            }
        }

        [Fact]
        public void DatabaseOrFileFallsBackToTheFilesWhenTheDatabaseCannotBeReached()
        {
            using (TestWorker worker = new TestWorker())
            {
                // Thread 1 and the worker settings are written to the files that file mode reads.
                worker.Thread("1", null, null, null);
                worker.WriteSettings();
                string queue = worker.Queue("q", "Memory");
                // A port that was free a moment ago, so the connection fails within the connect
                // timeout.
                DatabaseAccess unreachable = new DatabaseAccess { ConnectionString = Database.ConnectionString(TestWorker.FreePort()) };
                ConfigManager configManager = new ConfigManager(worker.Name, 1, Environment.MachineName, null, unreachable);
                // Only SettingsSourceMode is given. DatabaseOrFile tries the database first and,
                // as the asserts show, falls back to the files when that fails.
                configManager.LoadNamedWorkerSettings(new Dictionary<string, object> { { "SettingsSourceMode", "DatabaseOrFile" } });

                // The port can only come from the settings file, and HasError shows that the
                // database was tried first.
                Assert.Equal(worker.Port, Convert.ToInt32(configManager.LoadWorkerSettings()["Port"]));
                Assert.True(unreachable.Result.HasError);
                // The thread and queue loads run with SourceMode set explicitly and must also come
                // from the files.
                configManager.SourceMode = WorkerSettingsSourceMode.DatabaseOrFile;
                Assert.Equal(new[] { "1" }, configManager.LoadThreadSettings().Keys.ToArray());
                Assert.Equal("Memory", configManager.LoadQueueSettings(queue)["QueueType"]);
            }
        }

        [Fact]
        public void EventLogWritesItsRowAsItsDataTypeSaysAndWithDatabaseOrFileTheFileToo()
        {
            using (TestWorker worker = new TestWorker())
            using (Database database = new Database(worker, new JObject()))
            {
                // The log folder begins with the worker's name, so Dispose removes it.
                string folder = Path.Combine(worker.Folder, worker.Name + "log");
                EventLog jsonLog = new EventLog("w", 1, worker.Name, null, null, null, "server", null, null, null, 0, EventLogStorageType.Database, StorageDataType.json, "", database.Access(), folder, 1, "test", "FluxEventLog", "spflux_eventlog_insert", true);
                // WriteLog returns the new entry's id, and .Result waits for the write.
                string id = jsonLog.WriteLog(EventType.Warn, "Class.Json()", "text").Result;

                // The data file was seeded empty, so Single proves this write made exactly one
                // row.
                JObject row = Assert.Single(database.Rows("EventLog"));
                Assert.Equal(id, (string)row["IdEventLog"]);
                Assert.Equal("Warn", (string)row["EventType"]);
                // The row's hash equals the one on the entry kept in memory.
                Assert.Equal(jsonLog.lastEventLog.Peek().EventHash, (string)row["EventHash"]);
                Assert.Equal("json", (string)row["StorageDataType"]);
                Assert.Contains("Class.Json()", (string)row["JSONData"]);
                // With json only, XMLData is stored as null.
                Assert.Equal(JTokenType.Null, row["XMLData"].Type);
                // Database storage alone does not create the log folder.
                Assert.False(Directory.Exists(folder));

                // DatabaseOrFile with jsonxml fills both JSONData and XMLData and also writes the
                // day file.
                EventLog bothLog = new EventLog("w", 1, worker.Name, null, null, null, "server", null, null, null, 0, EventLogStorageType.DatabaseOrFile, StorageDataType.jsonxml, "", database.Access(), folder, 1, "test", "FluxEventLog", "spflux_eventlog_insert", true);
                id = bothLog.WriteLog(EventType.Error, "Class.Both()", "text").Result;

                // The first log's row is still in the table, so the new row is taken as the last
                // one.
                row = database.Rows("EventLog").Last();
                Assert.Equal(id, (string)row["IdEventLog"]);
                Assert.Contains("Class.Both()", (string)row["JSONData"]);
                Assert.StartsWith("<Flux>", (string)row["XMLData"]);
                Assert.Contains(id, File.ReadAllText(DayFile(folder, bothLog)));
            }
        }

        [Fact]
        public void EventLogWithDatabaseOrFileStillWritesTheFileWhenTheDatabaseCannotBeReached()
        {
            using (TestWorker worker = new TestWorker())
            {
                string folder = Path.Combine(worker.Folder, worker.Name + "log");
                DatabaseAccess unreachable = new DatabaseAccess { ConnectionString = Database.ConnectionString(TestWorker.FreePort()) };
                // Database storage alone: with no server answering, WriteLog yields null in place
                // of an id.
                EventLog databaseLog = new EventLog("w", 1, worker.Name, null, null, null, "server", null, null, null, 0, EventLogStorageType.Database, StorageDataType.json, "", unreachable, folder, 1, "test", "FluxEventLog", "spflux_eventlog_insert", true);
                Assert.Null(databaseLog.WriteLog(EventType.Error, "Class.Database()", "text").Result);

                EventLog bothLog = new EventLog("w", 1, worker.Name, null, null, null, "server", null, null, null, 0, EventLogStorageType.DatabaseOrFile, StorageDataType.json, "", unreachable, folder, 1, "test", "FluxEventLog", "spflux_eventlog_insert", true);
                // Wait rather than Result, since only the file is checked.
                bothLog.WriteLog(EventType.Error, "Class.Both()", "text").Wait();

                // Both logs share this DatabaseAccess, so its Result shows that the insert failed.
                Assert.True(unreachable.Result.HasError);
                // The file is written even though the insert failed.
                Assert.Contains("Class.Both()", File.ReadAllText(DayFile(folder, bothLog)));
            }
        }

        [Fact]
        public void StatsGoToTheirRowsWithADetailRowPerStatUnlessWithoutDetails()
        {
            using (TestWorker worker = new TestWorker())
            using (Database database = new Database(worker, new JObject()))
            {
                StatsManager stats = new StatsManager(database.Access());
                // Count goes in as an int and Health as a decimal, and the row stores them as the
                // text 3 and 1.
                Dictionary<string, object> totals = new Dictionary<string, object> { { "Count", 3 }, { "Health", 1m } };

                // Thread stats are keyed by thread id, here 7. Database mode writes a detail row
                // per stat as well.
                stats.InformThreadStats(WorkerStatsReportMode.Database, worker.Name, 1, new Dictionary<string, Dictionary<string, object>> { { "7", totals } }, StorageDataType.json);
                // DatabaseWithoutDetails with xml writes only the WorkerStats row, its data in
                // XMLData.
                stats.InformWorkerStats(WorkerStatsReportMode.DatabaseWithoutDetails, worker.Name, 1, "server", null, totals, StorageDataType.xml);

                JObject thread = Assert.Single(database.Rows("ThreadStats"));
                Assert.Equal("7", (string)thread["IdThread"]);
                Assert.Equal("3", (string)thread["Count"]);
                Assert.Equal("1", (string)thread["Health"]);
                // A column with no matching total is present on the row but null.
                Assert.Equal(JTokenType.Null, thread["AddMessage_Health"].Type);
                Assert.Contains("\"Count\":3", (string)thread["JSONData"]);
                // One detail row per stat, in the order of the totals: Count, then Health.
                Assert.Equal(new[] { "Count:3", "Health:1" }, database.Rows("ThreadStatsDetail").Select(r => r["StatName"] + ":" + r["StatValue"]).ToArray());
                JObject workerRow = Assert.Single(database.Rows("WorkerStats"));
                Assert.Equal("server", (string)workerRow["ServerName"]);
                Assert.StartsWith("<Flux>", (string)workerRow["XMLData"]);
                Assert.Empty(database.Rows("WorkerStatsDetail"));
            }
        }

        [Fact]
        public void UnknownProcedureAndEmptyConnectionStringAreRefused()
        {
            using (TestWorker worker = new TestWorker())
            using (Database database = new Database(worker, new JObject()))
            {
                DatabaseAccess databaseAccess = database.Access();
                // An unknown procedure gives null, with its name in Result's exception, rather
                // than a thrown exception.
                Assert.Null(databaseAccess.SelectDataTable("spflux_unknown", "x"));
                Assert.Contains("spflux_unknown", databaseAccess.Result.Exception.Message);

                DataAccess dataAccess = new DataAccess(Database.ConnectionString(database.Server.Port));
                Assert.Null(dataAccess.ExecuteCommand("spflux_unknown", "x"));
                Assert.True(dataAccess.Result.HasError);

                // An empty connection string fails inside SelectDataSet and is reported through
                // Result, while the DataAccess constructor throws on it.
                DatabaseAccess empty = new DatabaseAccess { ConnectionString = "" };
                Assert.Null(empty.SelectDataSet("spflux_queues_select", "q"));
                Assert.True(empty.Result.HasError);
                Assert.ThrowsAny<Exception>(() => new DataAccess(""));
            }
        }
    }
}
