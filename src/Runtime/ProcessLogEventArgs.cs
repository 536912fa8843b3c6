using System;

namespace MIROLIX.Flux.Runtime
{
    /// <summary>
    /// Provide information of a process log entry for log event
    /// </summary>
    public class ProcessLogEventArgs : EventArgs
    {
        /// <summary>
        /// Carries one log entry to event handlers.
        /// </summary>
        private ProcessLogEntry logEntry;

        public ProcessLogEventArgs(ProcessLogEntry processLogEntry)
        {
            logEntry = processLogEntry;
        }

        /// <summary>
        /// Returns the instance of log entry event
        /// </summary>
        public ProcessLogEntry ProcessLogEntry
        {
            get { return logEntry; }
        }
    }
}
