/*
 * Positions 0 to 3 naming the parts of a file name.
 */
namespace MIROLIX.Flux.Queues
{
    public enum FileNameParts
    {
        Prefix = 0,
        InsertionTime = 1,
        ExpirationTime = 2,
        MessageId = 3
    }
}
