/*
 * Queue backends, Unknown as 0, the rest implicitly 1 to 5.
 */
using System;

namespace MIROLIX.Flux
{
    public enum QueueType
    {
        Unknown = 0,
        AzureCloud,
        Database,
        FileSystem,
        MSM,
        Memory
    }
}
