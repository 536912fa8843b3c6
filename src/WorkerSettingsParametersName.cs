/*
 * Worker setting names with explicit values 0 to 10, Port and IP first, then the general settings.
 */
namespace MIROLIX.Flux
{
    public enum WorkerSettingsParametersName
    {
        // WORKER BASIC PARAMETERS
        Port = 0, IP = 1,

        // WORKER GENERAL PARAMETERS
        ProcessLogListCapacity = 2, ReportStatusInterval = 3, EventLogRecordable = 4, StorageDataType = 5,
        SolutionName = 6, EventLogStorageType = 7, EnviromentEvent = 8, SettingsSourceMode = 9, StatsReportMode = 10
    }
}
