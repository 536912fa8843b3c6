/*
 * Event severity levels, implicitly numbered from Trace 0 to Error 4.
 */
namespace MIROLIX.Flux
{
    public enum EventType
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }
}
