/*
 * Plug-in process that TestWorker.Thread configures by default. ProcessAction reads Action from a
 * dictionary body. Refuse returns false, and Forward sends a copy to the queue named in the body's
 * QueueName and returns whether that send succeeded. Notify passes the message to the worker, and
 * any other case returns true.
 */
using MIROLIX.Flux;
using MIROLIX.Flux.Queues;
using MIROLIX.Flux.Runtime;
using System.Collections.Generic;

namespace BackEnd.Tests
{
    /// <summary>
    /// Plug-in de prueba: el campo Action del Body decide lo que hace con el mensaje.
    /// </summary>
    public class TestProcess : ProcessThread
    {
        public TestProcess(EventLog eventLog, IQueueManager queueManager, IReadOnlyDictionary<string, object> settingsProcess)
            : base(eventLog, queueManager, settingsProcess)
        {
        }

        public override bool ProcessAction(ref FluxMessage flxmsg)
        {
            // A null message, or a body that is not a dictionary, leaves action null, which falls
            // to default.
            Dictionary<string, object> body = flxmsg == null ? null : flxmsg.Body as Dictionary<string, object>;
            object action = null;
            if (body != null) body.TryGetValue("Action", out action);
            switch (action as string)
            {
                case "Refuse":
                    return false;
                case "Forward":
                    // The forwarded message reuses the same body dictionary, Action and QueueName
                    // included, under the id with -fwd added.
                    return !SendToQueue(body["QueueName"].ToString(), new FluxMessage { Id = flxmsg.Id + "-fwd", Body = body }).HasError;
                case "Notify":
                    SendMessageToWorker(flxmsg);
                    return true;
                default:
                    return true;
            }
        }
    }
}
