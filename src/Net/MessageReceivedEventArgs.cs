using System;

namespace MIROLIX.Flux.Net
{
    /// <summary>
    /// Lleva el JSON de un paquete recibido, sin su marca de fin.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(string messageText)
        {
            MessageText = messageText;
        }

        public string MessageText { get; private set; }
    }
}
