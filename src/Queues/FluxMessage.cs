using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Mensaje que viaja por las colas del worker.
    /// </summary>
    public class FluxMessage
    {
        /// <summary>
        /// Id propio del mensaje
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Id bajo el cual la cola entregó el mensaje; junto con PopReceipt permite eliminarlo.
        /// </summary>
        public string PreId { get; set; }

        public string PopReceipt { get; set; }

        /// <summary>
        /// Contenido; un objeto JSON se lee como Dictionary&lt;string, object&gt; para evaluar las OutputConditions.
        /// </summary>
        public object Body { get; set; }

        public static FluxMessage DeserializeObject(string json)
        {
            FluxMessage message = Core.DeserializeObjectFromJSON<FluxMessage>(json);
            if (message != null && message.Body is JObject)
                message.Body = ((JObject)message.Body).ToObject<Dictionary<string, object>>();
            return message;
        }
    }
}
