using Newtonsoft.Json;
using System;

namespace MIROLIX.Flux.Result
{
    /// <summary>
    /// Resultado de una operación: sin excepción es un éxito, con excepción un fallo.
    /// </summary>
    [Serializable]
    public class FluxResult
    {
        public FluxResult(string methodName) : this(methodName, null)
        {
        }

        [JsonConstructor]
        public FluxResult(string methodName, Exception exception)
        {
            MethodName = methodName;
            Exception = exception;
        }

        /// <summary>
        /// Nombre del método que creó el resultado
        /// </summary>
        public string MethodName { get; private set; }

        public Exception Exception { get; private set; }

        public bool HasError
        {
            get { return Exception != null; }
        }
    }
}
