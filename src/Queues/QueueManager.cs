/*
 * Builds queues on demand. AddQueue loads a queue's settings through the config manager, picks
 * FileSystemQueue or MemoryQueue from the QueueType setting and stores the result in Queues under
 * its name. Each outcome comes back as a FluxResult tagged with the calling method's name instead
 * of being thrown. The body runs under a lock on the manager, so concurrent AddQueue calls on one
 * instance don't race on the same name.
 */
using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Result;
using System;
using System.Collections.Generic;

namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Crea las colas FileSystem y Memory a partir de su configuración, leída con el ConfigManager del worker.
    /// </summary>
    public class QueueManager : IQueueManager
    {
        public QueueManager(IConfigManager configManager)
        {
            ConfigQueueManager = configManager;
            Queues = new Dictionary<string, IQueue>();
        }

        public Dictionary<string, IQueue> Queues { get; set; }

        public IConfigManager ConfigQueueManager { get; set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetCurrentMethod()
        {
            var st = new System.Diagnostics.StackTrace();
            var sf = st.GetFrame(1);
            return sf.GetMethod().Name;
        }

        public FluxResult AddQueue(string queueName)
        {
            lock (this)
            {
                // A name that is already present counts as success and keeps the existing queue.
                if (Queues.ContainsKey(queueName)) return new FluxResult(GetCurrentMethod());
                try
                {
                    Dictionary<string, object> settings = ConfigQueueManager.LoadQueueSettings(queueName);
                    // A load error from the config manager is passed back as its own result.
                    if (ConfigQueueManager.Result.HasError) return ConfigQueueManager.Result;
                    if (settings == null)
                        return new FluxResult(GetCurrentMethod(), new Exception(string.Format("No existe configuración para la cola {0}.", queueName)));

                    // Parsed ignoring case, so "memory" gives QueueType.Memory; a missing or null
                    // setting gives Unknown, while a name outside the enum makes Enum.Parse throw,
                    // which the catch turns into a failed result.
                    QueueType queueType = settings.ContainsKey("QueueType") && settings["QueueType"] != null
                        ? (QueueType)Enum.Parse(typeof(QueueType), settings["QueueType"].ToString(), true) : QueueType.Unknown;
                    if (queueType == QueueType.FileSystem)
                        Queues.Add(queueName, new FileSystemQueue(queueName, settings, ConfigQueueManager.CurrentFolder()));
                    else if (queueType == QueueType.Memory)
                        Queues.Add(queueName, new MemoryQueue(queueName, settings));
                    else
                        return new FluxResult(GetCurrentMethod(), new Exception(string.Format("QueueType {0} no disponible para la cola {1}.", queueType, queueName)));
                    return new FluxResult(GetCurrentMethod());
                }
                catch (Exception ex)
                {
                    return new FluxResult(GetCurrentMethod(), ex);
                }
            }
        }
    }
}
