/*
 * Turns a JSON or XML document whose top-level properties are queue names into a list of pairs,
 * each holding a queue name and its conditions, in the document's property order. Both public
 * readers parse the text into a JObject through Core and share ToListOutputConditions, which
 * accepts either an array of conditions or a single condition object per queue.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Lee las condiciones de salida de un hilo: nombre de cola y sus condiciones (null = siempre).
    /// </summary>
    public static class Outputs
    {
        public static List<KeyValuePair<string, List<OutputCondition>>> NewListOutputConditions()
        {
            return new List<KeyValuePair<string, List<OutputCondition>>>();
        }

        public static List<KeyValuePair<string, List<OutputCondition>>> DeserializeOutputConditionsFromJSON(string json)
        {
            return ToListOutputConditions(Core.DeserializeObjectFromJSON<JObject>(json));
        }

        public static List<KeyValuePair<string, List<OutputCondition>>> DeserializeOutputConditionsFromXML(string xml)
        {
            return ToListOutputConditions(Core.DeserializeObjectFromXML<JObject>(xml));
        }

        private static List<KeyValuePair<string, List<OutputCondition>>> ToListOutputConditions(JObject queues)
        {
            List<KeyValuePair<string, List<OutputCondition>>> outputConditions = NewListOutputConditions();
            foreach (JProperty queue in queues.Properties())
            {
                // A value that is neither an array nor an object, such as null or plain text,
                // leaves the list null, which the pair then carries as "always".
                List<OutputCondition> conditions = null;
                // En XML una cola con una sola condición llega como objeto y no como arreglo
                if (queue.Value is JArray)
                    conditions = queue.Value.ToObject<List<OutputCondition>>();
                else if (queue.Value is JObject)
                    conditions = new List<OutputCondition> { queue.Value.ToObject<OutputCondition>() };
                // The queue name is taken exactly as the property name, with no check for blanks.
                outputConditions.Add(new KeyValuePair<string, List<OutputCondition>>(queue.Name, conditions));
            }
            return outputConditions;
        }
    }
}
