using MIROLIX.Flux.Configuration;
using MIROLIX.Flux.Result;
using System.Collections.Generic;

namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Queue manager contract: an IQueue map keyed by name, a config manager, and adding a queue by
    /// name.
    /// </summary>
    public interface IQueueManager
    {
        Dictionary<string, IQueue> Queues { get; set; }
        IConfigManager ConfigQueueManager { get; set; }

        string GetCurrentMethod();

        FluxResult AddQueue(string queueName);
    }
}
