/*
 * Worker host kinds, Unknown as 0, the rest implicitly 1 to 5.
 */
namespace MIROLIX.Flux
{
    public enum WorkerMode
    {
        Unknown = 0,
        WinForm,
        WinService,
        AzureWorker,
        UWPApp,
        UWPBkgService
    }
}
