using System;
using System.Threading;
using cf_firmware_update_controller;
using mt1_library;
using Soltaria.Stubs;

namespace Mt1UpdateExample
{
    /// <summary>
    /// Does the host's part of an MT1 update as the updater window does it, without the window:
    /// watches USB, hands the connected device to the MT1 controller, shows both firmware versions
    /// and updates the device from the hex file given as the argument. The MT1 and Windows' USB
    /// driver are the stand-ins of stubs/DeviceStandIns.
    /// </summary>
    public static class Program
    {
        private const string PORT = "COM7";

        /// <summary>V23.31: year 23, month 3, minor 1.</summary>
        private const uint OLDER_FIRMWARE = 0x00010317;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Mt1UpdateExample.exe <firmware.hex>");
                return 2;
            }
            string file = args[0];

            DeviceFactory.AddFirmwareInfo(DeviceType.MT1, new FirmwareDevice.FirmwareInfo
            {
                URL = "https://downloads.example/firmware/application_mt1.zip",
                FileNameZip = "application_mt1.zip",
                FileNameHex = "application_mt1.hex"
            });

            var device = new DeviceStandIn(MT1FWUpdateController.FIRMWARE_VERSION_ADDRESS, OLDER_FIRMWARE);
            var updateController = new MT1FWUpdateController();
            var updater = new MT1FirmwareUpdater(updateController);
            var done = new ManualResetEvent(false);
            int exitCode = 1;

            updater.FirmwareUpdateStateChangedEvent += (s, e) => Console.WriteLine("State: " + e.State);
            updater.FirmwareUpdateProgressChangedEvent += (s, e) => Console.WriteLine("Progress: " + e.Progress);
            updater.FirmwareUpdateFinishedEvent += (s, e) =>
            {
                Console.WriteLine("Update finished, firmware " + e.Version);
                Console.WriteLine("Device now reports firmware " + updater.GetDeviceFirmwareVersion());
                exitCode = 0;
                done.Set();
            };
            updater.FirmwareUpdateCancelledEvent += (s, e) =>
            {
                Console.Error.WriteLine("Update cancelled");
                done.Set();
            };

            var usbController = new USBDeviceController();
            usbController.USBConnectedEvent += (s, e) =>
            {
                Console.WriteLine("Connected: " + e.Device.Type + " at " + e.Device.COMPort);
                // Where the program opens a SerialCommunicator on e.Device.COMPort.
                updateController.SetCommunicator(device);
                try
                {
                    Console.WriteLine("File firmware version: " + updater.GetFirmwareVersion(file));
                    Console.WriteLine("Device firmware version: " + updater.GetDeviceFirmwareVersion());
                    updater.StartUpdateAsync(file, 3);
                }
                catch (FirmwareUpdater.InvalidFirmwareFile)
                {
                    Console.Error.WriteLine("Firmware file not found: " + file);
                    done.Set();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    done.Set();
                }
            };
            usbController.Start();

            var usbHost = new UsbHostStandIn();
            usbHost.Plug(DeviceType.MT1, PORT);
            if (!done.WaitOne(TimeSpan.FromMinutes(2)))
                Console.Error.WriteLine("No update result within two minutes");

            usbController.Stop();
            usbHost.Unplug();
            return exitCode;
        }
    }
}
