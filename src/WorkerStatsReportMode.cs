/*
 * Stats reporting modes, Disabled as 0, the rest implicitly 1 to 5.
 */
namespace MIROLIX.Flux
{
    public enum WorkerStatsReportMode
    {
        Disabled = 0,
        Database,
        DatabaseWithoutDetails,
        File,
        DatabaseOrFile,
        DatabaseWithoutDetailsOrFile
    }
}
