/*
 * Reuses OptiFirmwareUpdater unchanged, only handing the given controller to its constructor.
 */
namespace cf_firmware_update_controller
{
    public class SJSFirmwareUpdater : OptiFirmwareUpdater
    {
        public SJSFirmwareUpdater(FWUpdateController fwUpdateController)
            : base(fwUpdateController)
        {
        }
    }
}
