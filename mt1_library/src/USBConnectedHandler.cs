/*
 * Signature for handlers notified when the monitor detects a connected device.
 */
namespace mt1_library
{
    public delegate void USBConnectedHandler(object sender, USBConnectedArgs args);
}
