/*
 * Reuses OptiFWUpdateController unchanged, its constructor only passing the communicator through.
 */
namespace cf_firmware_update_controller
{
    public class SJSFWUpdateController : OptiFWUpdateController
    {
        public SJSFWUpdateController(Communication.ICommunicator communicator)
            : base(communicator)
        {

        }
    }
}
