/*
 * Loads, checks and uploads firmware whose Intel hex image has three regions, the third holding
 * the user code. ParseFile fills _ihf and _regions and writes the code length and a checksum into
 * a header that sits below the code. UploadFirmwareCode then writes the third region, or all
 * three, in 256-byte blocks through _bootloaderAPI. SwitchToBootloader sends the switch command
 * without awaiting a reply and then configures the bootloader link. ReadFirmwareVersionFromDevice
 * asks the running firmware for its version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace cf_firmware_update_controller
{
    using Daldemex.Support.HexFileReader;
    using Daldemex.SoltaRia.Utils;
    using Communication;
    using cf_stm_usart_bootloader.API;
    using Daldemex.Soltaria.Common.Protocol.ASCII;
    public class OptiFWUpdateController : FWUpdateController
    {
        #region Data definitions
        public const uint FIRMWARE_IMAGE_BASE_ADDRESS = 0x08000000;
        public const uint FIRMWARE_IMAGE_LENGTH = 0x0100000;
        /// <summary>
        /// The checksum, version and length words sit at image offsets 0x1000, 0x1004 and 0x1008,
        /// below the code start at offset 0x1800.
        /// </summary>
        public const uint FIRMWARE_CODE_BASE_ADDRESS = 0x08001800;
        public const uint FIRMWARE_CHECKSUM_ADDRESS = 0x08001000;
        public const uint FIRMWARE_VERSION_ADDRESS = 0x08001004;
        public const uint FIRMWARE_CODE_LENGTH_ADDRESS = 0X08001008;

        private const string SWITCH_TO_BOOTLOADER_COMMAND_STRING = "BWF\r";
        private const string FETCH_FIRMWARE_VERSION_COMMAND_STRING = "NSF?\r";
        #endregion Data definitions

        #region Constructor & Destructor
        public OptiFWUpdateController(ICommunicator communicator)
            : base(communicator)
        {
            _firmwareImageBaseAddress = FIRMWARE_IMAGE_BASE_ADDRESS;
            _firmwareImageLength = FIRMWARE_IMAGE_LENGTH;
            _firmwareVersionAddress = FIRMWARE_VERSION_ADDRESS;
            _firmwareCodeBaseAddress = FIRMWARE_CODE_BASE_ADDRESS;
            _firmwareChecksumAddress = FIRMWARE_CHECKSUM_ADDRESS;
            _firmwareCodeLengthAddress = FIRMWARE_CODE_LENGTH_ADDRESS;
        }
        #endregion Constructor & Destructor


        #region Implementation of FWUpdateController

        /// <summary>
        /// overwrite abstract method ParseFile(string filename)
        /// parses the firmware file into _ihf and inserts code length and checksum values
        /// </summary>
        /// <param name="filename">full path to firmware file</param>
        /// <returns>true if successfull</returns>
        public override bool ParseFile(string filename)
        {
            // Every failure, including a missing file, clears _ihf and _regions, marks the data
            // invalid and is rethrown as FileLoadException, so this method never returns false.
            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                using (MD5 md5Hash = MD5.Create())
                {
                    var hash = md5Hash.ComputeHash(fs);
                    this.FileHash = BitConverter.ToString(hash).Replace("-", "");
                }
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader bf = new BinaryReader(fs);
                    _ihf = new IntelHexFile(bf, FIRMWARE_IMAGE_BASE_ADDRESS, FIRMWARE_IMAGE_LENGTH);

                    _regions = _ihf.GetMemoryRegions();
                    // Exactly three regions are required; only the third is measured, checksummed
                    // and, by default, uploaded.
                    if (_regions.Count != 3)
                        throw new IndexOutOfRangeException("Invalid memory mapping (count).");
                    if (_regions[2].Size < 12) /* pre code header + code + post code header (4 + len +8 bytes != 0)*/
                        throw new IndexOutOfRangeException("Invalid memory mapping (size).");

                    if (GetFileChecksum() != 0xCF0200B7)
                        throw new ArgumentException("Invalid checksum.");

                    // Stores the third region's size at image offset 0x1008, then its checksum,
                    // taken from byte 4 of the region onwards, at 0x1000; each offset is the
                    // address minus the image base.
                    _ihf.WriteMemory(FIRMWARE_CODE_LENGTH_ADDRESS - FIRMWARE_IMAGE_BASE_ADDRESS, _regions[2].Size);
                    _ihf.WriteMemory(FIRMWARE_CHECKSUM_ADDRESS - FIRMWARE_IMAGE_BASE_ADDRESS, CalculateChecksum(_regions[2], 4, FIRMWARE_IMAGE_BASE_ADDRESS));

                    uint firmwareVersion = GetFileFirmwareVersion();
                    int year = GetFileFirmwareVersionYear(firmwareVersion);
                    int month = GetFileFirmwareVersionMonth(firmwareVersion);

                    // Versions before 16.12 are rejected, e.g. 15.12; 16.12 and 17.1 pass.
                    if (year < 16 || (year == 16 && month < 12))
                        throw new ArgumentException("Invalid version.");

                    this.HasValidFirmwareData = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                this.HasValidFirmwareData = false;
                _ihf = null;
                _regions = null;
                throw new FileLoadException("Invalid file: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns the result of SendConfigureUSARTCommand. The switch command gets no reply check,
        /// and the bootloader buffer is cleared only after the 3 s pause.
        /// </summary>
        public override bool SwitchToBootloader()
        {
            if (!IsConnected)
                return false;
            // send set bootloader mode
            _communicator.Send(Encoding.ASCII.GetBytes(SWITCH_TO_BOOTLOADER_COMMAND_STRING));
            Thread.Sleep(3000);
            _bootloaderAPI.ClearReceiveBuffer();
            bool bootloaderReady = _bootloaderAPI.SendConfigureUSARTCommand();
            Thread.Sleep(200);
            return bootloaderReady;
        }

        /// <summary>
        /// Asks the device for its version and reads the answer with GetFwVersionCommand. Returns
        /// an empty string when not connected or when no answer comes.
        /// </summary>
        protected override string ReadFirmwareVersionFromDevice()
        {
            if (!IsConnected)
                return String.Empty;

            // Waits up to 4000 ms unless 10 bytes arrive; whatever arrived is decoded as ASCII,
            // and a null parse result becomes an empty string.
            byte[] rsp = _communicator.SendSync(Encoding.ASCII.GetBytes(FETCH_FIRMWARE_VERSION_COMMAND_STRING), 1, 4000, 10);
            if (rsp == null || rsp.Length == 0)
                return String.Empty;

            return GetFwVersionCommand.TryParse(Encoding.ASCII.GetString(rsp)) ?? String.Empty;
        }

        /// <summary>
        /// With includeBootloader, all three regions are written in order; otherwise only the
        /// third. Each region goes in 256-byte blocks plus a shorter tail, with a 10 ms pause after
        /// each write. Progress restarts at 0 for each region, and a failed write skips all later
        /// blocks, tails and regions.
        /// </summary>
        public override bool UploadFirmwareCode(bool includeBootloader, IProgressReporter progressReporter = null)
        {
            if (!IsConnected)
                return false;

            bool success = true;
            List<IntelHexFile.MemoryRegion> regionsToBeUploaded = new List<IntelHexFile.MemoryRegion>();
            if(includeBootloader)
                regionsToBeUploaded.AddRange(_regions);
            else
                regionsToBeUploaded.Add(_regions[2]);   // only upload user code  ( [0] is the bootloader, [1] are bootloader settings)


            foreach (IntelHexFile.MemoryRegion region in regionsToBeUploaded)
            {
                uint length = region.Size;
                uint offset;
                for (offset = 0; offset + 256 <= length && success; offset += 256)
                {
                    byte[] byteArray = new byte[256];
                    uint startAddress = region.StartAddress + offset;
                    if (progressReporter != null)
                        progressReporter.ReportProgress((int)((double)offset*100 / length), string.Format("0x{0:X}", startAddress));
                    _ihf.ReadMemory(startAddress - FIRMWARE_IMAGE_BASE_ADDRESS, byteArray, 0, 256);

                    success &= _bootloaderAPI.WriteMemoryCommand(startAddress, byteArray);
                    Thread.Sleep(10);
                }

                if (((length % 256) != 0) && success)
                {
                    byte[] byteArray = new byte[length % 256];
                    uint startAddress = region.StartAddress + offset;
                    if (progressReporter != null)
                        progressReporter.ReportProgress((int)((double)offset * 100 / length), string.Format("0x{0:X}", startAddress));
                    _ihf.ReadMemory(startAddress - FIRMWARE_IMAGE_BASE_ADDRESS, byteArray, 0, length % 256);
                    success &= _bootloaderAPI.WriteMemoryCommand(startAddress, byteArray);
                    Thread.Sleep(10);
                }
            }
            // Each block reports its progress before it is written, so the end is reported here.
            if (success && progressReporter != null)
                progressReporter.ReportProgress(100, string.Empty);
            return success;
        }
        #endregion
    }
}
