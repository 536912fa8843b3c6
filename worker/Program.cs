/*
 * Console host for one worker instance. It reads the "BackEnd" connection string and every
 * appSettings entry, builds the worker with CreateWorker, and prints log events and messages sent
 * to the worker. It then runs until Ctrl+C is pressed and stops the worker before exiting with 0.
 */
using MIROLIX.Flux;
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Queues;
using MIROLIX.Flux.Runtime;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace BackEnd.Worker
{
    /// <summary>
    /// Programa que inicia un worker: BackEnd.Worker.exe &lt;WorkerName&gt; &lt;InstanceNumber&gt;. Corre hasta Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Anything other than exactly two arguments prints usage and exits with code 1.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Uso: BackEnd.Worker.exe <WorkerName> <InstanceNumber>");
                return 1;
            }

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["BackEnd"];
            Dictionary<string, object> initialWorkerSettings = ConfigurationManager.AppSettings.AllKeys.ToDictionary(k => k, k => (object)ConfigurationManager.AppSettings[k]);
            // A missing connection string is passed on as null, and a non-numeric instance number
            // makes int.Parse throw before anything starts.
            WorkerManager worker = CreateWorker(args[0], int.Parse(args[1]), connectionString != null ? connectionString.ConnectionString : null, initialWorkerSettings);
            worker.OnEventLogWrited += (sender, e) => Console.WriteLine("{0:u} {1} {2} {3}", e.EventLogEntry.EventDateTime, e.EventLogEntry.EventType, e.EventLogEntry.ClassEvent, e.EventLogEntry.Description);
            worker.OnMessageToWorker += (sender, e) => Console.WriteLine("{0:u} {1} {2} {3}", DateTime.UtcNow, "MessageToWorker", sender.GetType().FullName, Core.SerializeObjectToJSON(e.Message));

            ManualResetEvent stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination keeps the process alive, so Stop runs on the
                // main thread after WaitOne returns.
                e.Cancel = true;
                stopRequested.Set();
            };
            worker.Start();
            stopRequested.WaitOne();
            worker.Stop();
            return 0;
        }

        /// <summary>
        /// Une las clases del worker: DatabaseAccess, ConfigManager, QueueManager y WorkerManager.
        /// </summary>
        public static WorkerManager CreateWorker(string workerName, int instanceNumber, string connectionString, Dictionary<string, object> initialWorkerSettings)
        {
            // The same DatabaseAccess goes to both ConfigManager and WorkerManager, and
            // QueueManager is built from that ConfigManager. The instance name is
            // workerName_instanceNumber, for example "Mailer_2".
            DatabaseAccess databaseAccess = new DatabaseAccess();
            databaseAccess.ConnectionString = connectionString;
            ConfigManager configManager = new ConfigManager(workerName, instanceNumber, Environment.MachineName, null, databaseAccess);
            QueueManager queueManager = new QueueManager(configManager);
            return new WorkerManager(WorkerMode.WinService, instanceNumber, string.Format("{0}_{1}", workerName, instanceNumber), workerName,
                initialWorkerSettings, databaseAccess, queueManager, configManager);
        }
    }
}
