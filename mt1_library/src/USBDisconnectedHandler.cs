/*
 * Signature for handlers notified when the monitored device is lost.
 */
namespace mt1_library
{
    public delegate void USBDisconnectedHandler(object sender, USBDisconnectedArgs args);	
}
