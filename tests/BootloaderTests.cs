/*
 * Drives StmUsartBootloader commands against a DeviceStandIn that starts in its bootloader. It
 * checks the results through the bootloader's own replies, and also by reading the device's flash
 * directly with ReadFlash, so a check does not depend only on the bootloader's read path. xUnit
 * builds a new instance for each test, so every test gets its own device and bootloader from the
 * constructor. One test also wraps the same device in MT1FWUpdateController, which shows that the
 * controller and the bootloader can share one open connection.
 */
using System.Linq;
using cf_firmware_update_controller;
using cf_stm_usart_bootloader;
using Soltaria.Stubs;
using Xunit;

namespace Soltaria.Tests
{
    /// <summary>
    /// StmUsartBootloader against the device stand-in waiting in its bootloader.
    /// </summary>
    public class BootloaderTests
    {
        private const uint ADDRESS = 0x08000100;

        private readonly DeviceStandIn _device = new DeviceStandIn(MT1FWUpdateController.FIRMWARE_VERSION_ADDRESS, 0x00010317, startInBootloader: true);
        private readonly StmUsartBootloader _bootloader;

        public BootloaderTests()
        {
            // The connection is opened before the bootloader is built over the device. The silence
            // test later closes it with StopCommunication to check how commands fail with no link.
            _device.StartConnection();
            _bootloader = new StmUsartBootloader(_device, 4000, 1);
        }

        [Fact]
        public void ProductIdAndReadingBackWhatWasWritten()
        {
            // The forty bytes are 3, 6, 9 … 120, all distinct, so a wrong offset or a truncated
            // write shows up as a mismatch on read-back.
            byte[] data = Enumerable.Range(1, 40).Select(i => (byte)(i * 3)).ToArray();

            Assert.Equal(0x0413, _bootloader.GetProductID());
            Assert.True(_bootloader.WriteMemoryCommand(ADDRESS, data));
            Assert.Equal(data, _bootloader.ReadMemory(ADDRESS, 40));
        }

        [Fact]
        public void MassEraseLeavesTheFlashErased()
        {
            var controller = new MT1FWUpdateController(_device);
            Assert.True(_bootloader.WriteMemoryCommand(ADDRESS, new byte[] { 1, 2, 3, 4 }));

            Assert.True(controller.MassErase());

            // The whole flash is checked through the device rather than through the bootloader, so
            // the result does not rest on ReadMemory.
            Assert.All(_device.ReadFlash(DeviceStandIn.FLASH_BASE_ADDRESS, DeviceStandIn.FLASH_SIZE), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void PageEraseErasesTheListedPagesOnly()
        {
            // page1 is the second page and page3 lies two pages further, at base + 3 × PAGE_SIZE.
            // Erasing the pages numbered 1 and 2 must therefore clear page1 and leave page3's byte
            // 3 in place.
            uint page1 = DeviceStandIn.FLASH_BASE_ADDRESS + DeviceStandIn.PAGE_SIZE, page3 = page1 + 2 * DeviceStandIn.PAGE_SIZE;
            Assert.True(_bootloader.WriteMemoryCommand(page1, new byte[] { 1 }));
            Assert.True(_bootloader.WriteMemoryCommand(page3, new byte[] { 3 }));

            Assert.True(_bootloader.EraseMemoryCommand(new byte[] { 1, 2 }));

            Assert.Equal(new byte[] { 0xFF }, _device.ReadFlash(page1, 1));
            Assert.Equal(new byte[] { 3 }, _device.ReadFlash(page3, 1));
        }

        [Fact]
        public void NackOrSilenceGivesFalseOrNull()
        {
            // A read outside flash is refused. After readout protection, even a flash read comes
            // back null.
            Assert.Null(_bootloader.ReadMemory(0x20000000, 4));
            Assert.True(_bootloader.ReadoutProtectCommand());
            Assert.Null(_bootloader.ReadMemory(ADDRESS, 4));

            // From here the device stops answering: the product ID falls back to 0, reads to null
            // and commands to false.
            _device.BootloaderSilent = true;

            Assert.Equal(0, _bootloader.GetProductID());
            Assert.Null(_bootloader.ReadMemory(ADDRESS, 4));
            Assert.False(_bootloader.GlobalEraseCommand());
            Assert.False(_bootloader.WriteMemoryCommand(ADDRESS, new byte[] { 1 }));

            // With the connection closed, the same calls still fail through their return values
            // rather than throwing.
            _device.StopCommunication();

            Assert.Null(_bootloader.GetVersion());
            Assert.False(_bootloader.WriteMemoryCommand(ADDRESS, new byte[] { 1 }));
        }

        [Fact]
        public void ProtectionCommandsAreAcknowledged()
        {
            Assert.True(_bootloader.WriteProtectCommand(new byte[] { 0 }));
            // After write protection is set on page 0, the write at ADDRESS is refused until
            // WriteUnprotectCommand lifts it.
            Assert.False(_bootloader.WriteMemoryCommand(ADDRESS, new byte[] { 1 }));
            Assert.True(_bootloader.WriteUnprotectCommand());
            Assert.True(_bootloader.WriteMemoryCommand(ADDRESS, new byte[] { 1 }));

            Assert.True(_bootloader.ReadoutProtectCommand());
            Assert.True(_bootloader.ReadoutUnprotectCommand());
            // The byte written at ADDRESS earlier now reads back as 0xFF, so lifting readout
            // protection leaves the flash erased.
            Assert.Equal(new byte[] { 0xFF }, _bootloader.ReadMemory(ADDRESS, 1));
        }
    }
}
