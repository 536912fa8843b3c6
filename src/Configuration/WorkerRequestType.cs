/*
 * Request kinds with fixed values 0 to 11; WorkerRequest exposes the chosen one by member name.
 */
namespace MIROLIX.Flux.Configuration
{
    public enum WorkerRequestType
    {
        CheckOnly = 0, StartWorker = 1, StopWorker = 2, CheckAndApplySettings = 3, ReloadSettings = 4,
        ForceExecutionThread = 5, ForceReportStats = 6, SendStats = 7, ChangeSettings = 8,
        SaveSettingsToFile = 9, SaveSettingsToDatabase = 10, MessageToQueue = 11
    }
}
