using System;
using System.Collections.Generic;
using System.Text;
using MIROLIX.Flux.Result;

namespace MIROLIX.Flux.Configuration
{
    [Serializable]
    public class WorkerRequestResponse
    {
        public WorkerRequestResponse()
        {
            // Parameters starts empty, never null, so callers can add entries straight away.
            this.Parameters = new Dictionary<string, object>();
        }

        public Dictionary<string, object> Parameters { get; set; }

        public string ResponseCode { get; set; }

        public string ResponseDescription { get; set; }

        public FluxResult FluxResult
        {
            get
            {
                // Throws KeyNotFoundException when no "FluxResult" entry exists, and the cast
                // fails if the stored value is of another type.
                return (FluxResult)this.Parameters["FluxResult"];
            }
        }

        public static byte[] GetResponsePackage(WorkerRequestResponse workerRequestResponseToSend)
        {
            // Same "++\n\t" end marker as request packages, so both directions can be split by one
            // reader.
            byte[] packageToSend = Encoding.UTF8.GetBytes(Core.SerializeObjectToJSON(workerRequestResponseToSend)
                                                            + "++\n\t");
            return packageToSend;
        }
    }
}
