/*
 * Maps each device type to its USB identifier and optional firmware download details, and builds
 * FirmwareDevice instances from them. Firmware details are registered at run time and read only
 * inside Create, so they must be added before a device is created for that device to carry them.
 * ScanForDevice asks RegistryCOMHelper which registered identifier is present, looks up its COM
 * port, and returns a device already marked connected or disconnected. RegistryCOMHelper calls
 * back into the lookups here to turn identifiers into types.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Daldemex.SoltaRia.Utils;

namespace mt1_library
{
    public class DeviceFactory
    {
        /// <summary>
        /// The UNKNOWN entry yields USB\VID_0000&amp;PID_0000 and is included in
        /// GetAllUSBIdentifiers, so full scans search for it too; Create() also requires this entry
        /// to exist.
        /// </summary>
        private static IDictionary<DeviceType, USBIdentifier> _usbTable = new Dictionary<DeviceType, USBIdentifier>()
        {
            { DeviceType.MT1, new USBIdentifier("USB\\VID_0C4A&PID_0001") },      // MT1
            { DeviceType.TED2, new USBIdentifier("USB\\VID_0C4A&PID_0003")},    // TED2
            { DeviceType.UNKNOWN, new USBIdentifier(0, 0) }            // UNKNOWN
        };

        private static IDictionary<DeviceType, FirmwareDevice.FirmwareInfo> _firmwareInfoTable = new Dictionary<DeviceType, FirmwareDevice.FirmwareInfo>();

        public static void AddFirmwareInfo(List<Tuple<DeviceType, FirmwareDevice.FirmwareInfo>> devices)
        {
            devices.ForEach(x => AddFirmwareInfo(x.Item1, x.Item2));
        }

        public static void AddFirmwareInfo(DeviceType type, FirmwareDevice.FirmwareInfo info)
        {
            // Replaces any earlier entry for the type; a device already created keeps the info
            // object it was built with.
            _firmwareInfoTable[type] = info;
        }

        public static USBIdentifier GetUSBIdentifierByDeviceType(DeviceType type)
        {
            if (!_usbTable.ContainsKey(type))
                return null;

            return _usbTable[type];
        }

        /// <summary>
        /// Exact, case-sensitive match against the stored text; any other string gives UNKNOWN.
        /// </summary>
        public static DeviceType GetDeviceTypeByUSBId(string usbId)
        {
            foreach (var pair in _usbTable)
            {
                if (pair.Value.USBId == usbId)
                    return pair.Key;
            }

            return DeviceType.UNKNOWN;
        }


        public static List<string> GetAllUSBIdentifiers()
        {
            return _usbTable.Values.Select(x => x.USBId).ToList();
        }

        public static FirmwareDevice Create()
        {
            if (!_usbTable.ContainsKey(DeviceType.UNKNOWN))
                return null;           

            return new FirmwareDevice(DeviceType.UNKNOWN);
        }

        public static FirmwareDevice Create(DeviceType type, string comPort)
        {                   
            if (!_usbTable.ContainsKey(type))
                return null;

            return new FirmwareDevice(type, _firmwareInfoTable.ContainsKey(type) ? _firmwareInfoTable[type] : null, comPort);
        }
       
        public static bool ScanForDevice(out FirmwareDevice device)
        {   
            bool connected = RegistryCOMHelper.IsAnyDeviceConnected(out DeviceType connectedType);
            string comPort = connected ? RegistryCOMHelper.GetCOMPort(connectedType) : null;
           
            device = connected ? Create(connectedType, comPort) : Create();
            device.ConnectionState = connected ? FirmwareDevice.State.COM_CONNECTED : FirmwareDevice.State.COM_DISCONNECTED;            
            
            return connected;
        }               
    }
}
