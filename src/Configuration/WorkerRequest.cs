/*
 * A serializable request holding a WorkerRequestType and a parameter dictionary, packed as UTF-8
 * bytes of its JSON followed by a fixed suffix.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MIROLIX.Flux.Configuration
{
    [Serializable]
    public class WorkerRequest
    {
        private WorkerRequestType configRequestType;

        public Dictionary<string, object> Parameters { get; set; }

        /// <summary>
        /// Exposes the type as its member name, e.g. StartWorker yields "StartWorker", not 1.
        /// </summary>
        public string RequestType
        {
            get
            {
                return this.configRequestType.ToString();
            }
        }

        public WorkerRequest(WorkerRequestType requestType)
        {
            this.configRequestType = requestType;
            // Starts empty so callers can add entries straight away.
            this.Parameters = new Dictionary<string, object>();
        }

        public static byte[] GetRequestPackage(WorkerRequest workerRequestToSend)
        {
            // WorkerRequestResponse packages append the same "++\n\t" suffix after the JSON.
            byte[] packageToSend = Encoding.UTF8.GetBytes(Core.SerializeObjectToJSON(workerRequestToSend)
                                                            + "++\n\t");
            return packageToSend;
        }
    }
}
