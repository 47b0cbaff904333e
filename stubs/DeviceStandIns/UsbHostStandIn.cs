// STAND-IN for Windows' USB serial driver (usbser) as RegistryCOMHelper sees it: Plug writes the
// registry entries that Windows writes when a device is connected, Unplug removes the connected
// ones (the installed port under Enum\USB stays, as on Windows).
// It writes Mono's registry, which keeps its keys as folders under $MONO_REGISTRY_PATH; it refuses
// to run without that variable, so the system registry in /etc/mono/registry is never touched.
// Mono lowercases key folders while RegistryCOMHelper compares Enum\USB subkey names with Windows'
// spelling, so that folder is made in Windows' spelling with a lowercase link to it.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using mt1_library;

namespace Soltaria.Stubs
{
    public class UsbHostStandIn
    {
        private const string USBSER_ENUM = @"SYSTEM\CurrentControlSet\Services\usbser\Enum";
        private const string SERIALCOMM = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        private const string ENUM_USB = @"SYSTEM\CurrentControlSet\Enum\USB";

        private readonly string _registryPath;

        public UsbHostStandIn()
        {
            _registryPath = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            if (string.IsNullOrEmpty(_registryPath))
                throw new InvalidOperationException("Set MONO_REGISTRY_PATH to a folder of its own: the USB stand-in writes the registry there.");
        }

        /// <summary>
        /// Connects a device of the given type at the given port, e.g. "COM7".
        /// </summary>
        public void Plug(DeviceType type, string portName)
        {
            string vidPid = DeviceFactory.GetUSBIdentifierByDeviceType(type).USBId.Replace(@"USB\", "");
            string instance = "STANDIN_" + portName;

            string usbFolder = Path.Combine(_registryPath, "LocalMachine", "system", "currentcontrolset", "enum", "usb");
            Directory.CreateDirectory(Path.Combine(usbFolder, vidPid));
            string link = Path.Combine(usbFolder, vidPid.ToLowerInvariant());
            if (!Directory.Exists(link) && symlink(vidPid, link) != 0)
                throw new IOException("Could not link " + link);

            using (var parameters = Registry.LocalMachine.CreateSubKey(ENUM_USB + @"\" + vidPid + @"\" + instance + @"\Device Parameters"))
                parameters.SetValue("PortName", portName);

            // The driver's entry comes last: it is what tells a watcher that the device is there.
            using (var serialcomm = Registry.LocalMachine.CreateSubKey(SERIALCOMM))
                serialcomm.SetValue(@"\Device\USBSER" + portName, portName);
            using (var usbser = Registry.LocalMachine.CreateSubKey(USBSER_ENUM))
            {
                int index = usbser.GetValueNames().Count(name => int.TryParse(name, out _));
                usbser.SetValue(index.ToString(), @"USB\" + vidPid + @"\" + instance);
                usbser.SetValue("Count", index + 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Disconnects every plugged device.
        /// </summary>
        public void Unplug()
        {
            foreach (var keyName in new[] { USBSER_ENUM, SERIALCOMM })
            {
                using (var key = Registry.LocalMachine.CreateSubKey(keyName))
                {
                    foreach (var name in key.GetValueNames())
                        key.DeleteValue(name);
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);
    }
}
