/*
 * Lists the device kinds the factory and registry scans distinguish.
 */
namespace mt1_library
{
    public enum DeviceType
    {
        MT1,
        TED2,
        UNKNOWN
    }
    
}
