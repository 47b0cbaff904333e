/*
 * Holds the identity and calibration data read from one device and judges whether that data is
 * present and usable. The checks build on each other: IsCalibrationValid first requires
 * IsDeviceCalibrated and then a deviation within ±30, and HasValidSerialNumber requires
 * HasSerialNumber before the validator runs.
 */
using Daldemex.Soltaria.Common.Protocol.ASCII.Domain;
using Daldemex.Soltaria.Common.View;
using System.Text;

namespace mt1_library.Domain
{
    public class Device
    {
        private const int CALIBRATION_MINIMUM = -30;
        private const int CALIBRATION_MAXIMUM = 30;

        private const int DEVIATION_MINIMUM_FOR_CERTIFICATE = -20;
        private const int DEVIATION_MAXIMUM_FOR_CERTIFICATE = 20;

        /// <summary>
        /// A VCO equal to ushort.MaxValue marks calibration as never written; IsDeviceCalibrated
        /// treats that, or deviation text containing "--", as uncalibrated.
        /// </summary>
        private const ushort DEFAULT_VCO_VALUE = ushort.MaxValue;
        
        public DeviceType Type;        
        public string SerialNumber;
        public CalibrationInfo CalibrationInfo;
        public string ICCID;
        public string FirmwareVersion;


        private SerialNumberValidator _validator = new SerialNumberValidator();

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("DeviceType: ").Append(Type);
            sb.Append(" SerialNumber:").Append(SerialNumber);
            sb.Append(" ICCID: ").Append(ICCID);
            sb.Append(" FirmwareVersion: ").Append(FirmwareVersion);
            sb.Append(" CalibrationInfo: ").Append(CalibrationInfo.RawData);

            return sb.ToString();
        }

        public Device()
            : this(DeviceType.UNKNOWN)
        {
        }

        /// <summary>
        /// Every text field starts empty and CalibrationInfo starts as a fresh object, so the
        /// checks and ToString can run before any data is read.
        /// </summary>
        public Device(DeviceType type)
        {
            this.Type = type;            
            SerialNumber = string.Empty;
            CalibrationInfo = new CalibrationInfo();
            ICCID = string.Empty;
            FirmwareVersion = string.Empty;
        }

        public bool IsDeviceCalibrated()
        {
            if (CalibrationInfo.VCO != DEFAULT_VCO_VALUE && !CalibrationInfo.Deviation.Contains("--"))
                return true;

            return false;
        }

        public bool IsCalibrationValid()
        {
            if (!IsDeviceCalibrated())
                return false;

            // Both bounds are inclusive: -30 and 30 pass, while -31 or 31 fail.
            if(CalibrationInfo.DeviationNumber < CALIBRATION_MINIMUM 
                    || CalibrationInfo.DeviationNumber > CALIBRATION_MAXIMUM)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the deviation without its last character if the deviation lies outside -20ppm to 20ppm.
        /// </summary>
        /// <returns>string</returns>
        public string GetDeviationForCertificate()
        {
            // Only the text is trimmed, never the number: with inclusive bounds of ±20, a
            // DeviationNumber of 21 drops the final character of Deviation, while 20 returns it
            // whole.
            if (CalibrationInfo.DeviationNumber < DEVIATION_MINIMUM_FOR_CERTIFICATE 
                    || CalibrationInfo.DeviationNumber > DEVIATION_MAXIMUM_FOR_CERTIFICATE)
                return CalibrationInfo.Deviation.Substring(0, CalibrationInfo.Deviation.Length - 1);

            return CalibrationInfo.Deviation;
        }

        public bool HasSerialNumber()
        {
            // A serial that holds nine zeros in a row counts as absent, just like a null or empty
            // one.
            if (!string.IsNullOrEmpty(SerialNumber) && !SerialNumber.Contains("000000000"))
                return true;

            return false;
        }

        public bool HasValidSerialNumber()
        {
            if (!HasSerialNumber())
                return false;

            return _validator.IsValid(SerialNumber);
        }

        public bool IsTed2()
        {
            return Type == DeviceType.TED2;
        }
    }
}
