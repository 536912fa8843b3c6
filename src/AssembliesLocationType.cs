/*
 * Two assembly location kinds, valued 1 and 2, so none is 0.
 */
namespace MIROLIX.Flux
{
    public enum AssembliesLocationType
    {
        localfile = 1,
        binarydb = 2
    }
}
