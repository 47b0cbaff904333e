/*
 * Points the two SerialCommunicator classes at a port that does not exist to pin down their
 * different failure styles. The controller's communicator reports failure through its return
 * values, while the common one throws from Start and stays not running.
 */
using System;
using System.IO.Ports;
using Xunit;

namespace Soltaria.Tests
{
    public class SerialCommunicatorTests
    {
        private const string NO_SUCH_PORT = "/dev/no-such-serial-port";

        [Fact]
        public void ControllerCommunicatorReportsAMissingPortAndRefusesToSendUnconnected()
        {
            var communicator = new cf_firmware_update_controller.Communication.SerialCommunicator(NO_SUCH_PORT, 115200, Parity.None, 8, StopBits.One, false);

            Assert.False(communicator.StartConnection());
            Assert.False(communicator.IsConnected());
            // SendSync on an unconnected communicator returns null rather than throwing.
            Assert.Null(communicator.SendSync(new byte[] { 0x7F }, 1, 10, 1));
        }

        [Fact]
        public void CommonCommunicatorThrowsOnAMissingPortAndDoesNotRun()
        {
            var communicator = new Daldemex.Soltaria.Common.Communication.SerialCommunicator('\r', NO_SUCH_PORT, 115200, Parity.None, 8, StopBits.One, false);

            Assert.ThrowsAny<Exception>(() => communicator.Start());
            Assert.False(communicator.IsRunning);
        }
    }
}
