/*
 * Process log entries; explicit values start groups at 3, 5, 10, 13 and 16, so ErrorDeleteMessage
 * is 6 and Busy 9.
 */
namespace MIROLIX.Flux.Runtime
{
    public enum ProcessLogEntryType
    {
        Ready = 0, GetMessage, ErrorGetMessage,
        AddMessage = 3, ErrorAddMessage,
        DeleteMessage = 5, ErrorDeleteMessage, NoMessage, PoisonMessage, Busy,
        StartExecution = 10, EndExecution, ErrorEndExecution,
        StartAction = 13, EndAction, ErrorEndAction,
        Start = 16, Stop, Restart, ConfigUpdated, Removed, ForceExecution, ReportStats
    }
}
