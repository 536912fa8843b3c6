/*
 * Queue contract for adding, getting and deleting FluxMessage items, with expiration, size limit,
 * type, name, description, location, parameters and hash settings.
 */
using MIROLIX.Flux.Result;
using System;
using System.Collections.Generic;

namespace MIROLIX.Flux.Queues
{
    public interface IQueue
    {
        FluxResult AddMessage(FluxMessage message);

        FluxMessage GetMessage();

        /// <summary>
        /// Deleting needs a pop receipt string besides the message id.
        /// </summary>
        FluxResult DeleteMessage(string messageId, string popReceipt);

        TimeSpan ExpirationTimeout { get; set; }

        long MaxMessageSize { get; set; }

        QueueType QueueType { get; }

        string Name { get; }

        string Description { get; }

        string Location { get; set; }

        Dictionary<string, object> Parameters { get; set; }

        bool HashEnabled { get; set; }

        TimeSpan HashTimeout { get; set; }
    }
}
