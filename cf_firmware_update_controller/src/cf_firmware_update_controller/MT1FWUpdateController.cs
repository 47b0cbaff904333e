/*
 * Loads, checks and uploads a firmware image kept as one contiguous Intel hex region at
 * 0x08000000. ParseFile hashes the file, reads it into _ihf and checks the region count, size,
 * file checksum and version. It then writes the region size and a CRC of the region into the
 * image. UploadFirmwareCode reads _regions and _ihf, so ParseFile must succeed first, and writes
 * the image to the device in 256-byte blocks through _bootloaderAPI. SwitchToBootloader and
 * ReadFirmwareVersionFromDevice talk to the running firmware through _communicator.SendSync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    using cf_stm_usart_bootloader.Model;
    using cf_stm_usart_bootloader.Util.Crc;

    public class MT1FWUpdateController : FWUpdateController
    {
        #region Data definitions
        public const uint FIRMWARE_IMAGE_BASE_ADDRESS = 0x08000000;
        public const uint FIRMWARE_IMAGE_LENGTH = 0x07FFFF;
        public const uint FIRMWARE_CODE_BASE_ADDRESS = 0x08000000;
        /// <summary>
        /// The checksum, version and length words sit at image offsets 0x200, 0x204 and 0x208, the
        /// offsets ParseFile writes to.
        /// </summary>
        public const uint FIRMWARE_CHECKSUM_ADDRESS = 0x08000200;
        public const uint FIRMWARE_VERSION_ADDRESS = 0x08000204;
        public const uint FIRMWARE_CODE_LENGTH_ADDRESS = 0x08000208;

        /* offset of the CRC in the DAT file/memory region */
        private const uint FIRMWARE_CRC_OFFSET = 0x200;

        /* length of the CRC in byte in memory */
        private const uint FIRMWARE_CRC_LEN = 4U;

        private const string SWITCH_TO_BOOTLOADER_COMMAND_STRING = "BWF\r";
        private const string FETCH_FIRMWARE_VERSION_COMMAND_STRING = "NSF?\r";
        #endregion Data definitions

        public MT1FWUpdateController(ICommunicator communicator)
            : base(communicator)
        {
            _firmwareImageBaseAddress = FIRMWARE_IMAGE_BASE_ADDRESS;
            _firmwareImageLength = FIRMWARE_IMAGE_LENGTH;
            _firmwareVersionAddress = FIRMWARE_VERSION_ADDRESS;
            _firmwareCodeBaseAddress = FIRMWARE_CODE_BASE_ADDRESS;
            _firmwareChecksumAddress = FIRMWARE_CHECKSUM_ADDRESS;
            _firmwareCodeLengthAddress = FIRMWARE_CODE_LENGTH_ADDRESS;
        }
        public MT1FWUpdateController()
        {
            _firmwareImageBaseAddress = FIRMWARE_IMAGE_BASE_ADDRESS;
            _firmwareImageLength = FIRMWARE_IMAGE_LENGTH;
            _firmwareVersionAddress = FIRMWARE_VERSION_ADDRESS;
            _firmwareCodeBaseAddress = FIRMWARE_CODE_BASE_ADDRESS;
            _firmwareChecksumAddress = FIRMWARE_CHECKSUM_ADDRESS;
            _firmwareCodeLengthAddress = FIRMWARE_CODE_LENGTH_ADDRESS;
        }

        /// <summary>
        /// Feeds the region byte by byte, from offset up to its size, into Stm32Crc32Calculator and
        /// returns the value after the last byte, or 0 if no byte is fed. Each byte is read at
        /// region.StartAddress + i - imageBaseAddress, an offset into the image.
        /// </summary>
        protected override uint CalculateChecksum(IntelHexFile.MemoryRegion region, int offset, uint imageBaseAddress)
        {
            Stm32Crc32Calculator crc = new Stm32Crc32Calculator();
            crc.Reset();
            byte[] data = new byte[1];
            uint result = 0;

            for (int i = offset; i < region.Size; i++)
            {
                // exclude checksum (4 byte)
                if (!(i >= FIRMWARE_CRC_OFFSET) || !(i < FIRMWARE_CRC_OFFSET + FIRMWARE_CRC_LEN))
                {
                    // For example, i = 0x1FF and i = 0x204 are fed, while 0x200 through 0x203 are
                    // skipped; the length word at 0x208 is included.
                    _ihf.ReadMemory((uint)(region.StartAddress + i - imageBaseAddress), data, 0, 1U);
                    result = crc.Calculate(data[0]);
                }
                else
                {
                    Logging.Trace("Do not include offset=" + i);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true or throws: every failure, including a missing file, clears the parsed state
        /// and is rethrown as FileLoadException with the original message.
        /// </summary>
        public override bool ParseFile(string filename)
        {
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
                    if (_regions.Count != 1)
                        throw new IndexOutOfRangeException("Invalid memory mapping (count).");
                    if (_regions[0].Size < 12)
                        throw new IndexOutOfRangeException("Invalid memory mapping (size).");

                    if (GetFileChecksum() != 0xCF0200B7)
                        throw new ArgumentException("Invalid checksum.");

                    // The size goes in at offset 0x208 before the CRC is computed, because
                    // CalculateChecksum covers that word; reversing these two lines would store a
                    // CRC over the old length.
                    _ihf.WriteMemory(FIRMWARE_CRC_OFFSET + 8, (uint)_regions[0].Size);
                    // The CRC lands at 0x200 through 0x203, which CalculateChecksum skips, so
                    // storing it does not invalidate it.
                    _ihf.WriteMemory(FIRMWARE_CRC_OFFSET, CalculateChecksum(_regions[0], 0, FIRMWARE_IMAGE_BASE_ADDRESS));

                    uint firmwareVersion = GetFileFirmwareVersion();
                    int year = GetFileFirmwareVersionYear(firmwareVersion);
                    int month = GetFileFirmwareVersionMonth(firmwareVersion);

                    // Versions before 19.9 are rejected, e.g. 18.10; 19.9 and 20.1 pass.
                    if (year < 19 || (year == 19 && month < 9))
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


        public override bool SwitchToBootloader()
        {
            if (!IsConnected)
                return false;

            // Sends once, waits up to 50 ms for a first chunk, then up to 10 ms more unless 20
            // bytes arrive.
            byte[] rsp = _communicator.SendSync(Encoding.ASCII.GetBytes(SWITCH_TO_BOOTLOADER_COMMAND_STRING), 1, 10, 20);
            Logging.Debug("Send switch to bootloader");
            Thread.Sleep(50);
            // Success needs the first four reply bytes to echo the command; a reply shorter than
            // four bytes fails inside Compare.
            if (rsp != null && ByteUtils.Compare(rsp, Encoding.ASCII.GetBytes(SWITCH_TO_BOOTLOADER_COMMAND_STRING), SWITCH_TO_BOOTLOADER_COMMAND_STRING.Length))
            {
                Logging.Debug("Switch to bootloader successful");
                return true;
            }
            else
            {
                Logging.Debug("Switch to bootloader faild. Response:" + (rsp == null ? "none" : BitConverter.ToString(rsp)));
            }
            return false;
        }

        /// <summary>
        /// Writes only _regions[0], whatever includeBootloader is, in 256-byte blocks and then a
        /// shorter tail. A failed write skips the remaining blocks and the tail and returns false.
        /// E.g. a 600-byte region is sent as blocks at 0 and 256, reporting 0 and 42, then an
        /// 88-byte tail at 512, reporting 85.
        /// </summary>
        public override bool UploadFirmwareCode(bool includeBootloader, IProgressReporter progressReporter = null)
        {
            if (!IsConnected)
                return false;
            Daldemex.SoltaRia.Utils.Logging.Debug("Start to updload firmware code. Include bootloader " + includeBootloader);

            bool success = true;
            List<IntelHexFile.MemoryRegion> regionsToBeUploaded = new List<IntelHexFile.MemoryRegion>();
            regionsToBeUploaded.Add(_regions[0]);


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
                    Thread.Sleep(5);
                }
            }
            // Each block reports its progress before it is written, so the end is reported here.
            if (success && progressReporter != null)
                progressReporter.ReportProgress(100, string.Empty);
            return success;
        }

        /// <summary>
        /// Sends SetLogCommand(false) first and ignores its reply, waiting up to 4000 ms unless 4
        /// bytes arrive. It then asks for the version, waiting up to 4000 ms unless 10 bytes
        /// arrive. Returns an empty string when not connected, when fewer than 10 bytes arrive, or
        /// when no NSF window is found.
        /// </summary>
        protected override string ReadFirmwareVersionFromDevice()
        {
            if (!IsConnected)
                return String.Empty;

            var testModeCmd = new SetLogCommand(false);
            _communicator.SendSync(Encoding.ASCII.GetBytes(testModeCmd.ToCommandString()), 1, 200 * 20, 4);
            byte[] rsp = _communicator.SendSync(Encoding.ASCII.GetBytes(FETCH_FIRMWARE_VERSION_COMMAND_STRING), 1, 4000, 10);
            if (rsp != null && rsp.Length >= 10)
            {
                string s = Encoding.ASCII.GetString(rsp);
                string nsf = SearchForCommand(s, "NSF", 10);
                if (!String.IsNullOrEmpty(nsf))
                {
                    // Drops the first four characters of the 10-character window, puts a dot after
                    // the next three, then removes CR and trims; e.g. NSFx123456 gives 123.456.
                    string v = nsf.Substring(4);
                    StringBuilder sb = new StringBuilder();
                    sb.Append(v.Substring(0, 3));
                    sb.Append(".");
                    sb.Append(v.Substring(3));
                    return sb.ToString().Replace("\r","").Trim();
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Slides a window of len characters over text and returns the first window that starts
        /// with command, or an empty string. A match closer than len characters to the end is
        /// missed; e.g. with 12 characters of text and len 10, only windows at 0, 1 and 2 are
        /// checked.
        /// </summary>
        private string SearchForCommand(string text, string command, int len)
        {
            int i = 0;
            while (i + len <= text.Length)
            {
                string c = text.Substring(i, len);
                if(c.StartsWith(command))
                    return c;
                i++;
            }
            return String.Empty;
        }
    }
}
