/*
 * Keeps a queue's entries in an in-process dictionary from entry name to JSON and implements the
 * QueueBase storage hooks; the entries last only as long as the process.
 */
using System.Collections.Generic;
using System.Linq;

namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Cola en memoria, dentro del proceso del worker.
    /// </summary>
    public class MemoryQueue : QueueBase
    {
        private readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        public MemoryQueue(string name, Dictionary<string, object> settings) : base(name, QueueType.Memory, settings)
        {
        }

        protected override void WriteEntry(string entryName, string json)
        {
            // Dictionary.Add throws on a name that is already present, while FileSystemQueue
            // overwrites the file.
            entries.Add(entryName, json);
        }

        protected override IEnumerable<string> EntryNames()
        {
            // Returns a copy of the keys, so entries can be removed while a caller walks the list.
            return entries.Keys.ToList();
        }

        protected override string ReadEntry(string entryName)
        {
            string json;
            return entries.TryGetValue(entryName, out json) ? json : null;
        }

        protected override bool RemoveEntry(string entryName)
        {
            return entries.Remove(entryName);
        }
    }
}
