/*
 * Event log storage targets valued 0 to 4, Disabled being zero.
 */
namespace MIROLIX.Flux
{
    public enum EventLogStorageType
    {
        Disabled = 0,
        Database = 1,
        AzureTableStorage = 2,
        File = 3,
        DatabaseOrFile = 4
    }
}
