/*
 * Types for reporting a firmware update outcome: UpdateResult pairs the file and device firmware
 * version strings with an UpdateStatus, and IConsumer receives it. The delegate here carries the
 * progress window's close notice.
 */
using System.Text;

namespace mt1_updater
{
    public class UpdateResult
    {
        public UpdateResult(string fileFirmwareVersion, string deviceFirmwareVersion, UpdateStatus status)
        {
            FileFirmwareVersion = fileFirmwareVersion;
            DeviceFirmwareVersion = deviceFirmwareVersion;
            Status = status;
        }

        public string FileFirmwareVersion { get; }
        public string DeviceFirmwareVersion { get; }
        public UpdateStatus Status { get; }

        /// <summary>
        /// Yields text such as "File FW Version=1.2 Device FW Version=1.1 Status=SUCCESS"; a null
        /// version appends nothing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("File FW Version=");
            sb.Append(FileFirmwareVersion);
            sb.Append(" Device FW Version=");
            sb.Append(DeviceFirmwareVersion);
            sb.Append(" Status=");
            sb.Append(Status.ToString());
            return sb.ToString();
        }
    }

    public delegate void DownloadCanceledHandler(object sender, DownloadCanceledArgs args);

    public interface IConsumer
    {
        void ConsumeUpdateStatus(UpdateResult result);
    }

    public enum UpdateStatus
    {
        SUCCESS,
        FAILED,
        NO_UPDATE_NECESSARY,
        UNKOWN
    }
}
