/*
 * Runs the Opti update synchronously against a DeviceStandIn that starts in its bootloader. It
 * then checks the finished version, the layout of the flashed bytes and the version the device
 * reports afterward.
 */
using System;
using System.Linq;
using cf_firmware_update_controller;
using Soltaria.Stubs;
using Xunit;

namespace Soltaria.Tests
{
    public class OptiUpdateTests
    {
        [Fact]
        public void OptiUpdateWritesTheUserCodeAndTheDeviceReportsTheNewVersion()
        {
            var device = new DeviceStandIn(OptiFWUpdateController.FIRMWARE_VERSION_ADDRESS, 0x00010317, startInBootloader: true);
            var controller = new OptiFWUpdateController(device);
            var updater = new OptiFirmwareUpdater(controller);
            string finishedVersion = null;
            updater.FirmwareUpdateFinishedEvent += (s, e) => finishedVersion = e.Version;
            string file = TestData.File("application_opti.hex");

            updater.StartUpdateSync(file, 1);

            Assert.Equal("V24.0502", finishedVersion);
            byte[] image = TestData.Image(file, 0x1900);
            byte[] flash = device.ReadFlash(OptiFWUpdateController.FIRMWARE_IMAGE_BASE_ADDRESS, 0x1900);
            // Only the part of the image from offset 0x1000 is flashed. The first 0x1000 bytes
            // stay erased, and the word at 0x1008 holds 0x900, the size of the file's region at
            // 0x08001000.
            Assert.Equal(image.Skip(0x1004).Take(4), flash.Skip(0x1004).Take(4));
            Assert.Equal(0x900u, BitConverter.ToUInt32(flash, 0x1008));
            Assert.Equal(image.Skip(0x100C), flash.Skip(0x100C));
            Assert.All(flash.Take(0x1000), b => Assert.Equal(0xFF, b));

            // The device reports its version as "2452", not in the "V24.0502" form given for the
            // file.
            Assert.Equal("2452", updater.GetDeviceFirmwareVersion());
        }
    }
}
