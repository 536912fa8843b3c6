/*
 * Test harness around a worker. TestWorker holds a unique name, a free port and the settings
 * dictionaries, writes them as settings files in the test output folder, starts the worker through
 * CreateWorker and waits until its port accepts connections. Queue writes a queue settings file,
 * and Queues and OpenQueue build a separate file-mode QueueManager over those files. Dispose stops
 * the worker, then deletes the folder's files whose names contain the name and its folders whose
 * names begin with it. WorkerClient sends one request package and reads until the "++\n\t" marker,
 * then parses the JSON before it.
 */
using MIROLIX.Flux;
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Queues;
using MIROLIX.Flux.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BackEnd.Tests
{
    /// <summary>
    /// A worker built by BackEnd.Worker.Program.CreateWorker on settings files that the test writes
    /// (File mode) in the worker's folder, under a name of its own.
    /// </summary>
    public sealed class TestWorker : IDisposable
    {
        /// <summary>
        /// Ten hex characters of a new GUID after T keep the files of tests sharing the folder
        /// apart.
        /// </summary>
        public readonly string Name = "T" + Guid.NewGuid().ToString("N").Substring(0, 10);
        /// <summary>
        /// Taken by FreePort when the TestWorker is built, and written into WorkerSettings as the
        /// worker's port.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly Dictionary<string, object> WorkerSettings;
        public readonly Dictionary<string, Dictionary<string, object>> Threads = new Dictionary<string, Dictionary<string, object>>();
        public readonly List<EventLogEntry> Events = new List<EventLogEntry>();
        public WorkerManager Worker;
        /// <summary>
        /// Set by DatabaseModeTests' Database before Start, and null otherwise.
        /// </summary>
        public string ConnectionString;

        public TestWorker()
        {
            // File mode with event log and stats disabled, unless a test overwrites these keys.
            WorkerSettings = new Dictionary<string, object>
            {
                { "SettingsSourceMode", "File" }, { "EventLogStorageType", "Disabled" }, { "StatsReportMode", "Disabled" }, { "Port", Port }
            };
        }

        public string Queue(string queue, string queueType = "FileSystem", string extraJson = "")
        {
            string name = Name + queue;
            // Writes q_ plus the name plus _qst.cflx2, whose Location is the queue's own name;
            // extraJson goes in before the closing brace.
            File.WriteAllText(Path.Combine(Folder, "q_" + name + "_qst.cflx2"),
                "{\"QueueType\":\"" + queueType + "\",\"Location\":\"" + name + "\"" + extraJson + "}");
            return name;
        }

        /// <summary>
        /// Builds a thread row that runs TestProcess from this assembly as a local file. The row is
        /// stored in Threads by id and returned, so tests can change keys before WriteSettings or
        /// before putting it in a table.
        /// </summary>
        public Dictionary<string, object> Thread(string idThread, string inputQueue, string errorQueue, string outputConditionsJson)
        {
            Dictionary<string, object> thread = new Dictionary<string, object>
            {
                { "IdThread", idThread }, { "IdProcess", "P" + idThread }, { "ProcessName", "Test" }, { "OwnerCode", null },
                { "IsDisabled", false }, { "ProcessDateTime", "2026-01-01T00:00:00" },
                { "InputQueueName", inputQueue }, { "ErrorQueueName", errorQueue },
                { "ParametersDataType", "json" }, { "ParametersJSONData", "{}" },
                { "OutputConditionsDataType", outputConditionsJson == null ? null : "json" }, { "OutputConditionsJSON", outputConditionsJson },
                { "AssemblyLocation", typeof(TestProcess).Assembly.Location }, { "AssemblyTypeReading", "localfile" }, { "IdAssembly", null },
                { "ProcessClassName", typeof(TestProcess).FullName },
                { "ScheduleFrequencyType", "Daily" }, { "ScheduleEvery", 1 }, { "ScheduleSpecificDay", null }, { "ScheduleFrequencyOnceAt", null },
                { "ScheduleFrequencyEvery", 60 }, { "ScheduleFrequencyDailyType", "Minutes" }, { "ScheduleFrequencyStartingAt", null },
                { "ScheduleFrequencyEndingAt", null }, { "ScheduleStartDate", null }, { "ScheduleEndDate", null }
            };
            Threads[idThread] = thread;
            return thread;
        }

        public void WriteSettings()
        {
            // Instance 1 of the worker name: _wst holds the worker settings, _tst the thread rows
            // keyed by id.
            File.WriteAllText(Path.Combine(Folder, Name + "_1_wst.cflx2"), JsonConvert.SerializeObject(WorkerSettings));
            File.WriteAllText(Path.Combine(Folder, Name + "_1_tst.cflx2"), JsonConvert.SerializeObject(Threads));
        }

        public WorkerManager Start()
        {
            WriteSettings();
            // A copy of WorkerSettings is passed, so later changes to the dictionary do not reach
            // it.
            Worker = BackEnd.Worker.Program.CreateWorker(Name, 1, ConnectionString, new Dictionary<string, object>(WorkerSettings));
            // The lock guards Events against handler calls made at the same time.
            Worker.OnEventLogWrited += (sender, e) => { lock (Events) Events.Add(e.EventLogEntry); };
            Worker.Start();
            // Tries up to 100 connects, 50 ms apart, so about five seconds. Each probe connection
            // is closed at once.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return Worker;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
            throw new TimeoutException("The worker does not answer on its port.");
        }

        /// <summary>
        /// A QueueManager of the test's own, reading the same queue settings files.
        /// </summary>
        public QueueManager Queues()
        {
            // No database access and a forced file mode, so the queue files written by Queue are
            // read directly.
            ConfigManager configManager = new ConfigManager(Name, 1, Environment.MachineName, null, null);
            configManager.SourceMode = WorkerSettingsSourceMode.File;
            return new QueueManager(configManager);
        }

        public IQueue OpenQueue(string name)
        {
            // Each call builds a new manager, so the queue returned belongs to it alone.
            QueueManager queues = Queues();
            Assert(queues.AddQueue(name));
            return queues.Queues[name];
        }

        public static void Assert(MIROLIX.Flux.Result.FluxResult result)
        {
            // Throws the result's exception so the test fails with it.
            if (result.HasError) throw result.Exception;
        }

        public List<FluxMessage> Drain(string queue)
        {
            return Drain(OpenQueue(queue));
        }

        public static List<FluxMessage> Drain(IQueue q)
        {
            List<FluxMessage> messages = new List<FluxMessage>();
            // Gets and deletes until GetMessage returns null. Messages handed out earlier and not
            // deleted are not returned.
            for (FluxMessage m = q.GetMessage(); m != null; m = q.GetMessage())
            {
                messages.Add(m);
                Assert(q.DeleteMessage(m.PreId, m.PopReceipt));
            }
            return messages;
        }

        public JObject Request(WorkerRequestType type, params object[] keysAndValues)
        {
            // One connection per request, closed after the answer.
            using (WorkerClient client = new WorkerClient(Port))
                return client.Send(type, keysAndValues);
        }

        public void Dispose()
        {
            // The worker is stopped before its files are deleted.
            if (Worker != null) Worker.Stop();
            foreach (string file in Directory.GetFiles(Folder, "*" + Name + "*"))
                File.Delete(file);
            foreach (string dir in Directory.GetDirectories(Folder, Name + "*"))
                Directory.Delete(dir, true);
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is read back and released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A control connection to a worker: requests and answers as packages ended by "++\n\t".
    /// </summary>
    public sealed class WorkerClient : IDisposable
    {
        private readonly TcpClient client;

        public WorkerClient(int port)
        {
            client = new TcpClient("127.0.0.1", port);
        }

        public JObject Send(WorkerRequestType type, params object[] keysAndValues)
        {
            WorkerRequest request = new WorkerRequest(type);
            // Read in pairs: the item at an even index is the parameter name, and the next item is
            // its value.
            for (int i = 0; i < keysAndValues.Length; i += 2)
                request.Parameters.Add((string)keysAndValues[i], keysAndValues[i + 1]);
            return SendRaw(WorkerRequest.GetRequestPackage(request));
        }

        public JObject SendRaw(byte[] package)
        {
            client.GetStream().Write(package, 0, package.Length);
            string answer = ReadUntil(client.GetStream(), 1);
            // ReadUntil stops once a marker has arrived; the last four characters are that marker
            // and are cut before parsing.
            return JObject.Parse(answer.Substring(0, answer.Length - 4));
        }

        public static string ReadUntil(NetworkStream stream, int packages)
        {
            // A Read with no data for 30 seconds throws instead of blocking forever.
            stream.ReadTimeout = 30000;
            List<byte> data = new List<byte>();
            byte[] buffer = new byte[8192];
            // Splitting gives one more part than there are markers, so packages 3 stops once the
            // text has three markers and splits into four parts. The whole buffer is decoded each
            // pass, so a multi-byte character cut between reads is counted correctly once the rest
            // arrives.
            while (Encoding.UTF8.GetString(data.ToArray()).Split(new[] { "++\n\t" }, StringSplitOptions.None).Length <= packages)
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                // Read returns 0 when the other side has closed.
                if (read == 0) throw new IOException("Connection closed.");
                for (int i = 0; i < read; i++) data.Add(buffer[i]);
            }
            return Encoding.UTF8.GetString(data.ToArray());
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
