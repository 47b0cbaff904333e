/*
 * Finds supported USB serial devices and their COM ports by reading the Windows registry under
 * HKEY_LOCAL_MACHINE. Presence comes from the usbser driver's Enum key: a device counts as present
 * when one of its numbered values contains a wanted USB identifier. A COM port is resolved by
 * joining two lists, the ports recorded for the identifier's device instances under Enum\USB and
 * the ports currently mapped under HARDWARE\DEVICEMAP\SERIALCOMM. Every public presence check
 * funnels into the private IsAnyDeviceConnected, with identifiers taken from DeviceFactory.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace mt1_library
{
    public class RegistryCOMHelper
    {
        private const string REGISTRY_KEY_SYSTEM = "SYSTEM";
        private const string REGISTRY_KEY_CURRENT_CONTROL_SET = "CurrentControlSet";
        private const string REGISTRY_KEY_SERVICES = "Services";
        private const string REGISTRY_KEY_USBSER = "usbser";
        private const string REGISTRY_KEY_USB = "USB";
        private const string REGISTRY_KEY_ENUM = "Enum";
        private const string REGISTRY_KEY_HARDWARE = "HARDWARE";
        private const string REGISTRY_KEY_DEVICEMAP = "DEVICEMAP";
        private const string REGISTRY_KEY_SERIALCOMM = "SERIALCOMM";
        private const string REGISTRY_KEY_DEVICEPARAMETERS = "Device Parameters";
        private const string REGISTRY_VALUE_PORTNAME = "PortName";

        
        /// <summary>
        /// Returns null when only the final Enum key is missing; a missing key earlier in the chain
        /// makes the next OpenSubKey call throw, and the try in IsAnyDeviceConnected turns that
        /// into false.
        /// </summary>
        private static RegistryKey GetConnectedDevices()
        {
            return Registry.LocalMachine
                    .OpenSubKey(REGISTRY_KEY_SYSTEM)
                    .OpenSubKey(REGISTRY_KEY_CURRENT_CONTROL_SET)
                    .OpenSubKey(REGISTRY_KEY_SERVICES)
                    .OpenSubKey(REGISTRY_KEY_USBSER)
                    .OpenSubKey(REGISTRY_KEY_ENUM);
        }

        public static bool IsAnyMT1Connected() => IsAnyDeviceConnected(out DeviceType type, new[] { DeviceFactory.GetUSBIdentifierByDeviceType(DeviceType.MT1).USBId });

        public static bool IsAnyTED2Connected() => IsAnyDeviceConnected(out DeviceType type, new[] { DeviceFactory.GetUSBIdentifierByDeviceType(DeviceType.TED2).USBId });

        /// <summary>
        /// Searches for every identifier in the factory table, including the UNKNOWN entry, and
        /// reports the type of the first one found.
        /// </summary>
        public static bool IsAnyDeviceConnected(out DeviceType type) => IsAnyDeviceConnected(out type, DeviceFactory.GetAllUSBIdentifiers().ToArray());

        public static bool IsAnyDeviceOfTypeConnected(DeviceType type) => IsAnyDeviceConnected(out DeviceType foundType, new[] { DeviceFactory.GetUSBIdentifierByDeviceType(type).USBId });              

        public static bool IsDeviceConnected(FirmwareDevice device) => IsAnyDeviceConnected(out DeviceType type, new[] { DeviceFactory.GetUSBIdentifierByDeviceType(device.Type).USBId });
        
        /// <summary>
        /// Values are scanned in registry order and, for each value, identifiers in array order, so
        /// the first match wins. For example, a value whose instance path contains
        /// USB\VID_0C4A&amp;PID_0003 yields TED2 when that identifier is in the array. type stays
        /// UNKNOWN when nothing matches.
        /// </summary>
        private static bool IsAnyDeviceConnected(out DeviceType type, params string[] portIdentifiers)
        {   
            type = DeviceType.UNKNOWN;
           
            try
            {
                RegistryKey key = GetConnectedDevices();
                if (key != null)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        int indx;
                        // Values whose names are not integers are skipped; only numbered values
                        // are read as instance paths.
                        if (Int32.TryParse(name, out indx))
                        {
                            var value = (string)key.GetValue(name);
                            if (!string.IsNullOrEmpty(value))
                            {
                                foreach(var usbIdentifier in portIdentifiers)
                                {
                                    if (value.Contains(usbIdentifier))
                                    {
                                        type = DeviceFactory.GetDeviceTypeByUSBId(usbIdentifier);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when no value matches or when any registry access throws, because the catch
            // above discards the exception.
            return false;
        }        

        public static string GetMT1ComPort() => GetCOMPort(DeviceType.MT1);

        public static string GetTED2ComPort() => GetCOMPort(DeviceType.TED2);

        public static string GetCOMPort(DeviceType type)
        {
            return GetCOMPort(DeviceFactory.GetUSBIdentifierByDeviceType(type).USBId);
        }

        /// <summary>
        /// Returns the first installed port that is also currently mapped, or string.Empty when the
        /// device is absent or no port overlaps. For example, installed COM3 and COM7 with only
        /// COM7 mapped gives COM7.
        /// </summary>
        public static string GetCOMPort(string portIdentifier)
        {            
            // Checked first so the two registry walks below run only for a present device.
            if(IsAnyDeviceConnected(out DeviceType type, new [] { portIdentifier }))
            {
                List<string> connectedPorts = GetAllConnectedComPorts();
                List<string> installedPorts = GetAllInstalledComPorts(portIdentifier);

                foreach(var port in installedPorts)
                {
                    if (connectedPorts.Contains(port))
                        return port;
                }
            }

            return string.Empty;
        }
       
        private static List<string> GetAllConnectedComPorts()
        {
            List<string> comPorts = new List<string>();

            RegistryKey key = Registry.LocalMachine
                                      .OpenSubKey(REGISTRY_KEY_HARDWARE)
                                      .OpenSubKey(REGISTRY_KEY_DEVICEMAP)
                                      .OpenSubKey(REGISTRY_KEY_SERIALCOMM);

            if(key != null)
            {
                foreach (string name in key.GetValueNames())
                {
                    // Keeps only SERIALCOMM entries whose value name contains USBSER and whose
                    // port text contains COM.
                    if(name.Contains("USBSER"))
                    {
                        var comPort = (string)key.GetValue(name);
                        if (comPort.Contains("COM"))
                            comPorts.Add(comPort);
                    }
                }
            }

            return comPorts;
        }
               
        private static List<string> GetAllInstalledComPorts(string portIdentifier)
        {
            List<string> installedPorts = new List<string>();

            RegistryKey key = Registry.LocalMachine
                                     .OpenSubKey(REGISTRY_KEY_SYSTEM)
                                     .OpenSubKey(REGISTRY_KEY_CURRENT_CONTROL_SET)
                                     .OpenSubKey(REGISTRY_KEY_ENUM)
                                     .OpenSubKey(REGISTRY_KEY_USB);

            foreach(var usbKey in key.GetSubKeyNames())
            {
                // The identifier is compared, case-sensitively, against subkey names after its
                // USB\ prefix is removed.
                if (usbKey.Equals(portIdentifier.Replace("USB\\", "")))
                {
                    // Each subkey is one installed instance of the device, and every instance can
                    // add a port, so the list may hold several entries.
                    foreach (var instanceKey in key.OpenSubKey(usbKey).GetSubKeyNames())
                    {
                        RegistryKey deviceParameters = key.OpenSubKey(usbKey).OpenSubKey(instanceKey).OpenSubKey(REGISTRY_KEY_DEVICEPARAMETERS);
                        if (deviceParameters != null)
                        {                           
                            foreach(var paramKey in deviceParameters.GetValueNames())
                            {
                                // Takes the first value whose name contains PortName and stops, so
                                // each instance contributes at most one port.
                                if(paramKey.Contains(REGISTRY_VALUE_PORTNAME))
                                {                                    
                                    installedPorts.Add((string)deviceParameters.GetValue(paramKey));
                                    break;                                    
                                }
                            }
                        }
                    }                  
                }
            }

            return installedPorts;
        }
    }
}
