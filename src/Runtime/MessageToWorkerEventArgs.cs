/*
 * Carries one FluxMessage from a process to whoever handles its OnMessageToWorker event; the
 * message is set once in the constructor and only read afterwards.
 */
using MIROLIX.Flux.Queues;
using System;

namespace MIROLIX.Flux.Runtime
{
    public class MessageToWorkerEventArgs : EventArgs
    {
        private FluxMessage _fluxMessage;

        public MessageToWorkerEventArgs(FluxMessage fluxMessage)
        {
            _fluxMessage = fluxMessage;
        }

        public FluxMessage Message
        {
            get
            {
                return _fluxMessage;
            }
        }
    }
}
