/*
 * Carries the newly connected device to USB connection event handlers.
 */
namespace mt1_library
{    
    public class USBConnectedArgs
    {
        public FirmwareDevice Device { get; private set; }

        public USBConnectedArgs(FirmwareDevice d)
        {
            Device = d;
        }
    }
}
