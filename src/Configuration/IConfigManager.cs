/*
 * Declares a configuration manager contract: worker, per-thread and per-queue settings held as
 * string-keyed dictionaries, with load and save operations for each, assembly binary lookup and
 * process instance creation. Each save method takes a WorkerSettingsSourceMode argument, apart
 * from the settable SourceMode property.
 */
using MIROLIX.Flux.Result;
using System.Collections.Generic;
using System.Data;

namespace MIROLIX.Flux.Configuration
{
    public interface IConfigManager
    {
        // VALUE EMBEDDED
        FluxResult Result { get; set; }

        // FUNCTIONS

        string GetCurrentMethod();

        // PROPERTIES EMBEDDED
        Dictionary<string, object> WorkerSettings { get; set; }
        /// <summary>
        /// Two-level map: an outer string key picks an inner name-to-value dictionary, the same
        /// shape LoadThreadSettings returns.
        /// </summary>
        Dictionary<string, Dictionary<string, object>> ThreadSettings { get; set; }
        Dictionary<string, Dictionary<string, object>> QueueSettings { get; set; }

        Dictionary<string, object> LoadWorkerSettings();
        void LoadNamedWorkerSettings(Dictionary<string, object> listInitialSettings);
        Dictionary<string, Dictionary<string, object>> LoadThreadSettings();
        /// <summary>
        /// Returns one flat dictionary for the named queue, the shape of one inner entry of
        /// QueueSettings.
        /// </summary>
        Dictionary<string, object> LoadQueueSettings(string queueName);

        void SaveWorkerSettings(WorkerSettingsSourceMode saveToMode);
        void SaveThreadSettings(WorkerSettingsSourceMode saveToMode);
        void SaveQueueSettings(WorkerSettingsSourceMode saveToMode);
        WorkerSettingsSourceMode SourceMode { get; set; }
        string WorkerName { get; }
        int InstanceNumber { get; }
        string ServerName { get; set; }
        string SolutionName { get; set; }

        /// <summary>
        /// Gives the assembly binary back as a DataTable, selected by source mode and a string id.
        /// </summary>
        DataTable GetAssemblyBinary(WorkerSettingsSourceMode sourceMode, string assemblyId);

        object CreateProcessInstance(Dictionary<string, object> setts, List<object> prms);

        string CurrentFolder();
    }
}
