/*
 * Empty event data passed to handlers when the monitored device disconnects.
 */
namespace mt1_library
{
    public class USBDisconnectedArgs
    {
        public USBDisconnectedArgs()
        {
        }
    }
}
