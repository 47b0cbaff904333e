/*
 * Represents one device as seen over its USB serial port: its type, COM port, connection state and
 * firmware download details. A port is kept only if its text contains "COM", so an empty result
 * from RegistryCOMHelper becomes null. RescanCOMConnectionState rechecks the registry for this
 * device's type and refreshes the port while the device is present.
 */
namespace mt1_library
{    
    public class FirmwareDevice
    {
        public enum State
        {
            COM_DISCONNECTED,
            COM_CONNECTED
        }

        public class FirmwareInfo
        {            
            public string URL { get; set; }
            public string FileNameZip { get; set; }
            public string FileNameHex { get; set; }
        }

        public DeviceType Type { get; private set; }
        public string COMPort { get; private set; }
        /// <summary>
        /// Starts as COM_DISCONNECTED, the enum's default value, unless the creator sets it.
        /// </summary>
        public State ConnectionState { get; set; }
        public string USBId { get; private set; }

        private FirmwareInfo _info;

        public FirmwareDevice(DeviceType type) : this(type, null)
        {
        }
        
        public FirmwareDevice(DeviceType type, FirmwareInfo downloadInfo) : this(type, downloadInfo, null)
        {
        }

        public FirmwareDevice(DeviceType type, FirmwareInfo downloadInfo, string comPort)
        {
            Type = type;
            _info = downloadInfo;
            COMPort = IsValidCOMPort(comPort) ? comPort : null;
        }

        private bool IsValidCOMPort(string comPort)
        {
            return !string.IsNullOrEmpty(comPort) && comPort.Contains("COM");
        }

        public bool IsConnected()
        {
            return ConnectionState == State.COM_CONNECTED;
        }

        public State RescanCOMConnectionState()
        {
            if (RegistryCOMHelper.IsDeviceConnected(this))
                ConnectionState = State.COM_CONNECTED;
            else
                ConnectionState = State.COM_DISCONNECTED;
           
            // When the device is found absent, the last known COMPort is kept rather than cleared.
            if (IsConnected())
            {
                var comPort = RegistryCOMHelper.GetCOMPort(Type);
                COMPort = IsValidCOMPort(comPort) ? comPort : null;                
            }

            return ConnectionState;
        }

        public string GetDownloadUrl()
        {
            // These three getters return null when no FirmwareInfo was registered for the type.
            return _info?.URL;
        }

        public string GetFileName()
        {          
            return _info?.FileNameHex;
        }

        public string GetArchiveName()
        {
            return _info?.FileNameZip;
        }
    }
}
