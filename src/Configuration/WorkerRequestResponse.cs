using System;
using System.Collections.Generic;
using System.Text;
using MIROLIX.Flux.Result;
using Newtonsoft.Json.Linq;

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
                // Null when no "FluxResult" entry exists; a response read back from its JSON package
                // holds the entry as a JSON object, which is turned back into a FluxResult.
                object fluxResult;
                this.Parameters.TryGetValue("FluxResult", out fluxResult);
                return fluxResult is JObject ? ((JObject)fluxResult).ToObject<FluxResult>() : (FluxResult)fluxResult;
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
