/*
 * Carries a raw device reply and a calibration-jumper flag, both set by callers.
 */
namespace Daldemex.Soltaria.Common.Protocol.ASCII.Domain
{
    public class DevInfo
    {
        public string RawData { get; set; }

        public bool IsCalibrationJumperSet { get; set; }
    }
}
