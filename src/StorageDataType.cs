/*
 * json, xml and jsonxml storage formats, valued 0 to 2.
 */
namespace MIROLIX.Flux
{
    public enum StorageDataType
    {
        json = 0,
        xml = 1,
        jsonxml = 2
    }
}
