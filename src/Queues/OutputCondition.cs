namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Condición de salida: el Body del mensaje debe tener PropertyName, con valor EqualValue si no es null.
    /// </summary>
    public class OutputCondition
    {
        public string PropertyName { get; set; }

        public object EqualValue { get; set; }
    }
}
