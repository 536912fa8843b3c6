using System.Collections.Generic;

namespace MIROLIX.Flux.Runtime
{
    /// <summary>
    /// Represents a bounded collection of process log entries
    /// </summary>
    public class ProcessLog
    {
        /// <summary>
        /// Represent a queue of log entries
        /// </summary>
        private List<ProcessLogEntry> queueLogEntry;
        /// <summary>
        /// Maximum number of entries kept. When it is reached, the oldest entry is dropped.
        /// </summary>
        private int capacity = 1000;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessLog"/> class.
        /// </summary>
        public ProcessLog(int queueCapacity = 1000)
        {
            queueLogEntry = new List<ProcessLogEntry>(queueCapacity);
            capacity = queueCapacity;
        }

        public void Add(ProcessLogEntry processLogEntry)
        {
            // The list itself is the lock object, so Add and the snapshot getter cannot
            // interleave.
            lock (queueLogEntry)
            {
                if (queueLogEntry.Count >= capacity)
                {
                    // Removing index 0 shifts the whole list, which costs O(capacity) per add once
                    // the log is full.
                    queueLogEntry.RemoveAt(0);
                }

                queueLogEntry.Add(processLogEntry);
            }
        }

        public IReadOnlyList<ProcessLogEntry> ProcessLogEntries
        {
            get
            {
                // Returns a snapshot copy, so callers can enumerate it while other threads keep
                // adding.
                List<ProcessLogEntry> logEntries;

                lock (queueLogEntry)
                {
                    logEntries = new List<ProcessLogEntry>(queueLogEntry);
                }

                return logEntries;
            }
        }

        /// <summary>
        /// Generate the instance copy of it
        /// </summary>
        /// <returns>The copy generated</returns>
        public ProcessLog Clone()
        {
            // Shallow copy: the clone shares the same list and lock, so entries added through
            // either one appear in both.
            return (ProcessLog)MemberwiseClone();
        }
    }
}
