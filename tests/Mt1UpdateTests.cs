/*
 * Runs the MT1 update end to end: an MT1FWUpdateController wired to a DeviceStandIn through
 * SetCommunicator and driven by MT1FirmwareUpdater. The updater's state, progress, finished and
 * cancelled events are recorded into fields. StartUpdateAsync returns at once, so each test blocks
 * on _ended and then tells the outcome apart using _cancelled and _finishedVersion. After a
 * successful run, the flash is compared with the hex image everywhere except the header words the
 * update writes itself; the CRC among them is recomputed with the Crc helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cf_firmware_update_controller;
using cf_stm_usart_bootloader.Util.Crc;
using mt1_library;
using Soltaria.Stubs;
using Xunit;

namespace Soltaria.Tests
{
    /// <summary>
    /// The MT1 update as the updater joins it: an MT1FWUpdateController given the device's
    /// communicator, run by MT1FirmwareUpdater.
    /// </summary>
    public class Mt1UpdateTests
    {
        private const uint OLDER_FIRMWARE = 0x00010317; // V23.31

        private readonly DeviceStandIn _device = new DeviceStandIn(MT1FWUpdateController.FIRMWARE_VERSION_ADDRESS, OLDER_FIRMWARE);
        private readonly MT1FirmwareUpdater _updater;
        /// <summary>
        /// _states and _progress are filled from event handlers and read by the test thread. Each
        /// add, and the polling read in the cancel test, therefore takes the list's own lock.
        /// </summary>
        private readonly List<string> _states = new List<string>();
        private readonly List<int> _progress = new List<int>();
        /// <summary>
        /// Either the finished handler or the cancelled handler sets this, so a single wait covers
        /// both outcomes.
        /// </summary>
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();
        private string _finishedVersion;
        private bool _cancelled;

        public Mt1UpdateTests()
        {
            var controller = new MT1FWUpdateController();
            controller.SetCommunicator(_device);
            _updater = new MT1FirmwareUpdater(controller);
            _updater.FirmwareUpdateStateChangedEvent += (s, e) => { lock (_states) _states.Add(e.State); };
            _updater.FirmwareUpdateProgressChangedEvent += (s, e) => { lock (_progress) _progress.Add(e.Progress); };
            _updater.FirmwareUpdateFinishedEvent += (s, e) => { _finishedVersion = e.Version; _ended.Set(); };
            _updater.FirmwareUpdateCancelledEvent += (s, e) => { _cancelled = true; _ended.Set(); };
        }

        [Fact]
        public void UpdateWritesThePatchedImageAndTheDeviceReportsTheNewVersion()
        {
            string file = TestData.File("application_mt1.hex");
            // The version is taken from the file alone, before any update runs.
            Assert.Equal("V24.52", _updater.GetFirmwareVersion(file));

            _updater.StartUpdateAsync(file, 1);

            Assert.True(_ended.Wait(TimeSpan.FromSeconds(60)));
            Assert.False(_cancelled);
            Assert.Equal("V24.52", _finishedVersion);
            Assert.Equal(100, _progress.Last());
            Assert.All(_progress, p => Assert.InRange(p, 0, 100));

            // The image is 0x384 bytes long, so its last block is a partial one.
            byte[] image = TestData.Image(file, 0x384);
            byte[] flash = _device.ReadFlash(MT1FWUpdateController.FIRMWARE_IMAGE_BASE_ADDRESS, 0x384);
            // The flash must match the image except at two words. The word at 0x200 holds a CRC of
            // the flashed image, and the word at 0x208 holds its length, 0x384. Bytes 0x204–0x207
            // stay as they are in the file.
            Assert.Equal(image.Take(0x200), flash.Take(0x200));
            Assert.Equal(image.Skip(0x20C), flash.Skip(0x20C));
            Assert.Equal(image.Skip(0x204).Take(4), flash.Skip(0x204).Take(4));
            Assert.Equal(0x384u, BitConverter.ToUInt32(flash, 0x208));
            Assert.Equal(Crc(flash, 0x200), BitConverter.ToUInt32(flash, 0x200));

            Assert.Equal("V24.52", _updater.GetDeviceFirmwareVersion());
        }

        [Fact]
        public void DeviceFirmwareVersionIsReadFromTheDevice()
        {
            Assert.Equal("V23.31", _updater.GetDeviceFirmwareVersion());
            // Reading the version leaves the device disconnected afterwards.
            Assert.False(_device.IsConnected());
        }

        [Fact]
        public void SilentBootloaderEndsInTheCancelledEventOnceTheRetriesAreSpent()
        {
            _device.BootloaderSilent = true;

            _updater.StartUpdateAsync(TestData.File("application_mt1.hex"), 1);

            Assert.True(_ended.Wait(TimeSpan.FromSeconds(60)));
            Assert.True(_cancelled);
            Assert.Null(_finishedVersion);
            // BOOTLOADER_NO_RESPONSE must appear and ERROR_GETTING_BOOTLOADER_VERSION must not, so
            // a silent device is reported as not answering rather than as a version error.
            Assert.Contains(_updater.BOOTLOADER_NO_RESPONSE, _states);
            Assert.DoesNotContain(_updater.ERROR_GETTING_BOOTLOADER_VERSION, _states);
        }

        [Fact]
        public void CancelAsyncDuringAnUpdateEndsItInTheCancelledState()
        {
            _updater.StartUpdateAsync(TestData.File("application_mt1.hex"), 3);
            // Waiting for a progress value of 5 makes sure the update is under way before it is
            // cancelled. The lock matches the one taken by the progress handler.
            Assert.True(SpinWait.SpinUntil(() => { lock (_progress) return _progress.Contains(5); }, TimeSpan.FromSeconds(10)));

            _updater.CancelAsync();

            Assert.True(SpinWait.SpinUntil(() => !_updater.IsUpdateRunning(), TimeSpan.FromSeconds(20)));
            Assert.Equal("Update cancelled! Restart it.", _states.Last());
            Assert.Null(_finishedVersion);
            // After the cancel, the first byte of the image area reads 0xFF, so the start of the
            // new image is not left on the device.
            Assert.Equal(0xFF, _device.ReadFlash(MT1FWUpdateController.FIRMWARE_IMAGE_BASE_ADDRESS, 1)[0]);
        }

        [Fact]
        public void FirmwareFileThatAnotherProgramReadsIsStillRead()
        {
            string file = TestData.File("application_mt1.hex");
            // File.OpenRead shares the file for reading only. GetFirmwareVersion therefore has to
            // open the file with read access alone for this test to pass.
            using (File.OpenRead(file))
                Assert.Equal("V24.52", _updater.GetFirmwareVersion(file));
        }

        [Fact]
        public void InvalidFirmwareFilesAreRefused()
        {
            Assert.Throws<FileLoadException>(() => _updater.GetFirmwareVersion(TestData.File("bad_placeholder_mt1.hex")));
            // Both a refused file and a missing file throw, and StartUpdateAsync throws on the
            // calling thread as well.
            Assert.Throws<FirmwareUpdater.InvalidFirmwareFile>(() => _updater.GetFirmwareVersion(TestData.File("missing.hex")));
            Assert.Throws<FirmwareUpdater.InvalidFirmwareFile>(() => _updater.StartUpdateAsync(TestData.File("missing.hex"), 1));
        }

        /// <summary>
        /// The STM32 CRC of the image, byte by byte, leaving out the CRC word itself.
        /// </summary>
        private static uint Crc(byte[] image, int crcOffset)
        {
            var crc = new Stm32Crc32Calculator();
            uint result = 0;
            // Every byte except the four at crcOffset is fed to one calculator, and only the last
            // return value is kept. For the 0x384-byte MT1 image with crcOffset 0x200, that is
            // 0x380 bytes, with bytes 0x200–0x203 skipped.
            for (int i = 0; i < image.Length; i++)
            {
                if (i < crcOffset || i >= crcOffset + 4)
                    result = crc.Calculate(image[i]);
            }
            return result;
        }
    }
}
