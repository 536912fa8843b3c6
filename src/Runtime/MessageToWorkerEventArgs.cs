using System;

namespace MIROLIX.Flux.Runtime
{
    /// <summary>
    /// Carries the message a worker sends to its host through OnMessageToWorker.
    /// </summary>
    public class MessageToWorkerEventArgs : EventArgs
    {
        private MIROLIX.Flux.Queues.FluxMessage _fluxMessage;

        public MessageToWorkerEventArgs(MIROLIX.Flux.Queues.FluxMessage fluxMessage)
        {
            _fluxMessage = fluxMessage;
        }

        public MIROLIX.Flux.Queues.FluxMessage Message
        {
            get
            {
                return _fluxMessage;
            }
        }
    }
}
