/*
 * Settings sources: Database 0, Config 1, File 2, DatabaseOrFile 3.
 */
namespace MIROLIX.Flux
{
    public enum WorkerSettingsSourceMode
    {
        Database = 0,
        Config,
        File,
        DatabaseOrFile
    }
}
