/*
 * Defines the event-argument types and two abstract bases that drive a firmware update through a
 * serial bootloader. FirmwareUpdater runs a subclass's bwUpdate_DoWork either on a
 * BackgroundWorker or on the caller's thread; it first stores the hex file path and retry count in
 * fields that the work then reads. It reports through four events, raised by protected helpers
 * that do nothing when no handler is attached. FWUpdateController holds the parsed IntelHexFile
 * and its regions, reads version and checksum words out of the image buffer, and wraps bootloader
 * commands. Most of these wrappers return false or empty when the link is down and clear the
 * receive buffer before each command. Subclasses supply file parsing, the switch into the
 * bootloader, reading the device version and the upload.
 */
using Daldemex.Support.HexFileReader;
using Daldemex.SoltaRia.Utils;
using cf_stm_usart_bootloader;
using cf_stm_usart_bootloader.API;
using cf_stm_usart_bootloader.Model;
using cf_stm_usart_bootloader.Util;
using cf_stm_usart_bootloader.Util.Crc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;

namespace cf_firmware_update_controller
{
    /// <summary>
    /// Each handler receives the updater as sender; the argument types below carry a status text, a
    /// progress integer, the final version string, or no data in the cancel case.
    /// </summary>
    public delegate void FirmwareUpdateStateChangedHandler(object sender, FirmwareUpdateStateChangedArgs args);
    public delegate void FirmwareUpdateProgressChangedHandler(object sender, FirmwareUpdateProgressChangedArgs args);
    public delegate void FirmwareUpdateFinishedHandler(object sender, FirmwareUpdateFinishedArgs args);
    public delegate void FirmwareUpdateCancelledHandler(object sender, FirmwareUpdateCancelledArgs args);

    public class FirmwareUpdateCancelledArgs
    {
        public FirmwareUpdateCancelledArgs()
        {
        }
    }

    public class FirmwareUpdateFinishedArgs
    {
        public string Version { get; }

        public FirmwareUpdateFinishedArgs(string version)
        {
            Version = version;
        }
    }

    public class FirmwareUpdateStateChangedArgs
    {
        public string State { get; }

        public FirmwareUpdateStateChangedArgs(string state)
        {
            State = state;
        }
    }

    public class FirmwareUpdateProgressChangedArgs
    {
        public int Progress { get; }

        public FirmwareUpdateProgressChangedArgs(int progress)
        {
            Progress = progress;
        }
    }



    /// <summary>
    /// Runs an update on a BackgroundWorker or synchronously; subclasses supply the steps in
    /// bwUpdate_DoWork and report through the events below.
    /// </summary>
    public abstract class FirmwareUpdater : IProgressReporter
    {
        /// <summary>
        /// _firmwareFile and _numOfRetries are written by the start methods just before the work
        /// runs, and bwUpdate_DoWork reads them; the controller is shared by every run of this
        /// updater.
        /// </summary>
        protected FWUpdateController _updateController;
        protected BackgroundWorker _bwUpdate;
        protected String _firmwareFile;
        protected int _numOfRetries;

        public event FirmwareUpdateStateChangedHandler FirmwareUpdateStateChangedEvent;
        public event FirmwareUpdateProgressChangedHandler FirmwareUpdateProgressChangedEvent;
        public event FirmwareUpdateFinishedHandler FirmwareUpdateFinishedEvent;
        public event FirmwareUpdateCancelledHandler FirmwareUpdateCancelledEvent;

        /// <summary>
        /// These public texts are assigned here and assigned again by the constructor through
        /// InitializeUpdateStringsByDefault, so any custom text must be set after construction or
        /// it is replaced.
        /// </summary>
        public string SWTCHING_TO_BOOTLOADER = "Switching to bootloader...";
        public string FETCHING_BOOTLOADER_VERSION = "Fetching bootloader version...";
        public string BOOTLOADER_NO_RESPONSE = "Bootloader did not response...";
        public string ERROR_GETTING_BOOTLOADER_VERSION = "Error while receiving bootloader version..";
        public string BOOTLOADER_VERSION = "Bootloader v";

        public string ERASING_MEMORY = "Erasing memory...";
        public string ERASING_MEMORY_FAILED = "Erasing memory pages failed.";
        public string ERASE_MEMORY_NOT_POSSIBLE = "Erase operation could not been executed...";

        public string WRITING_FIRMWARE = "Writing firmware code...";
        public string WRITING_FAILED = "Writing operation failed.";
        public string JUMP_TO_APPLICATION = "Jumping to application...";

        /// <summary>
        /// Only DoWork is wired and WorkerReportsProgress stays false, so progress reaches callers
        /// through the events and ReportProgress rather than through
        /// BackgroundWorker.ReportProgress.
        /// </summary>
        public FirmwareUpdater(FWUpdateController fwUpdateController)
        {
            _updateController = fwUpdateController;

            _bwUpdate = new BackgroundWorker();
            _bwUpdate.WorkerSupportsCancellation = true;
            _bwUpdate.DoWork += new DoWorkEventHandler(bwUpdate_DoWork);

            InitializeUpdateStringsByDefault();
        }

        /// <summary>
        /// Resets the user-visible status texts, which callers may overwrite through the public
        /// fields.
        /// </summary>
        private void InitializeUpdateStringsByDefault()
        {
            SWTCHING_TO_BOOTLOADER = "Switching to bootloader...";
            FETCHING_BOOTLOADER_VERSION = "Fetching bootloader version...";
            BOOTLOADER_NO_RESPONSE = "Bootloader did not response...";
            ERROR_GETTING_BOOTLOADER_VERSION = "Error while receiving bootloader version...";
            BOOTLOADER_VERSION = "Bootloader v";

            ERASING_MEMORY = "Erasing memory...";
            ERASING_MEMORY_FAILED = "Erasing memory pages failed.";
            ERASE_MEMORY_NOT_POSSIBLE = "Erase operation could not been executed...";

            WRITING_FIRMWARE = "Writing firmware code...";
            WRITING_FAILED = "Writing operation failed.";
            JUMP_TO_APPLICATION = "Jumping to application...";
        }

        public void StartUpdateAsync(String hexFile, int numOfRetries)
        {
            // A call while an update is running is ignored without notice.
            if (!_bwUpdate.IsBusy)
            {
                if (!File.Exists(hexFile))
                    throw new InvalidFirmwareFile();

                // These fields are assigned only after the file check passes, so a call that
                // throws InvalidFirmwareFile leaves the previous path and retry count in place.
                _numOfRetries = numOfRetries;
                _firmwareFile = hexFile;
                _bwUpdate.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Only StartUpdateSync takes this lock; the async path relies on IsBusy instead, so the
        /// two paths do not exclude each other.
        /// </summary>
        object _lock = new object();
        public void StartUpdateSync(String hexFile, int numOfRetries)
        {
            // Serializes synchronous updates; the call blocks until bwUpdate_DoWork returns and
            // passes null event args.
            lock (_lock)
            {
                if (!File.Exists(hexFile))
                    throw new InvalidFirmwareFile();

                _numOfRetries = numOfRetries;
                _firmwareFile = hexFile;
                // DoWorkEventArgs is null here, so an override that reads or sets e.Cancel or
                // e.Result throws NullReferenceException when run synchronously.
                bwUpdate_DoWork(this, null);
            }
        }

        /// <summary>
        /// Parses the file through the controller on every call, then formats the version word
        /// found at the controller's version address.
        /// </summary>
        public String GetFirmwareVersion(String hexFile)
        {
            if (!File.Exists(hexFile))
                throw new InvalidFirmwareFile();

            _updateController.ParseFile(hexFile);
            return _updateController.GetFirmwareVersion();
        }

        public String GetDeviceFirmwareVersion()
        {
            String fwVersion;

            // The connection is opened and closed around each version query.
            _updateController.Connect();
            // If Connect failed, the controller returns an empty string instead of throwing, and
            // Disconnect still runs afterwards.
            fwVersion = _updateController.GetDeviceFirmwareVersion();
            _updateController.Disconnect();

            return fwVersion;
        }

        /// <summary>
        /// For a version starting with "16", the string needs at least three characters and a hex
        /// third character; "16" alone throws IndexOutOfRangeException and "16Z" throws
        /// FormatException.
        /// </summary>
        private Boolean CheckLegacyMode(String fwVersion)
        {
            // Treats a version starting "16" with a third hex digit below 12 as legacy, e.g.
            // "16A..." qualifies and "16C..." does not.
            if (fwVersion.StartsWith("16"))
            {
                if (Convert.ToInt32(fwVersion[2].ToString(), 16) < 12)
                    return true;
            }
            return false;
        }

        protected abstract void bwUpdate_DoWork(object sender, DoWorkEventArgs e);

        /// <summary>
        /// Handlers run on whichever thread calls this. Under StartUpdateAsync that is the worker
        /// thread, so UI handlers must marshal their updates themselves.
        /// </summary>
        protected void OnFirmwareUpdateStateChangedEvent(string stateInfo)
        {
            if (FirmwareUpdateStateChangedEvent != null)
            {
                FirmwareUpdateStateChangedEvent(this, new FirmwareUpdateStateChangedArgs(stateInfo));
            }
        }

        protected void OnFirmwareUpdateProgressChangedEvent(int progress)
        {
            if (FirmwareUpdateProgressChangedEvent != null)
            {
                FirmwareUpdateProgressChangedEvent(this, new FirmwareUpdateProgressChangedArgs(progress));
            }
        }

        protected void OnFirmwareUpdateFinishedEvent(string fwVersion)
        {
            if (FirmwareUpdateFinishedEvent != null)
            {
                FirmwareUpdateFinishedEvent(this, new FirmwareUpdateFinishedArgs(fwVersion));
            }
        }

        protected void OnFirmwareUpdateCancelledEvent()
        {
            if (FirmwareUpdateCancelledEvent != null)
            {
                FirmwareUpdateCancelledEvent(this, new FirmwareUpdateCancelledArgs());
            }
        }

        public void CancelAsync()
        {
            // Zeroing retries stops further attempts; disconnecting breaks off any transfer in
            // progress.
            _numOfRetries = 0;
            // This only sets CancellationPending, which bwUpdate_DoWork must poll. A synchronous
            // run has no worker, so there only the zeroed retries and the disconnect take effect.
            _bwUpdate.CancelAsync();
            _updateController.Disconnect();
        }

        /// <summary>
        /// Reports only the BackgroundWorker, so it stays false while StartUpdateSync is running.
        /// </summary>
        public Boolean IsUpdateRunning()
        {
            return _bwUpdate.IsBusy;
        }

        /// <summary>
        /// Because this class is an IProgressReporter, it can be handed to
        /// FWUpdateController.UploadFirmwareCode as its progressReporter.
        /// </summary>
        public abstract void ReportProgress(int progress, String status);

        public class InvalidFirmwareFile : Exception
        {
            public InvalidFirmwareFile() : base() { }
        }

        /// <summary>
        /// The class is protected, so only FirmwareUpdater and its subclasses can throw or catch it
        /// by type.
        /// </summary>
        protected class FirmwareUpdateException : Exception
        {
            public FirmwareUpdateException(String message) : base(message) { }
        }
    }

    /// <summary>
    /// Holds the parsed hex image and the bootloader connection; subclasses define the address
    /// layout through the protected address fields.
    /// </summary>
    public abstract class FWUpdateController
    {
        /// <summary>
        /// Data regions of the parsed hex file; null until a subclass's ParseFile sets it, and
        /// ReadUInt32FromHexFile returns 0 while it is null.
        /// </summary>
        protected List<IntelHexFile.MemoryRegion> _regions;

        protected StmUsartBootloader _bootloaderAPI;
        protected Communication.ICommunicator _communicator;

        protected readonly object _receiveLock = new object();
        protected AutoResetEvent _receiveVersionEvent;
        protected IntelHexFile _ihf;

        /// <summary>
        /// Absolute addresses set by subclasses. ReadUInt32FromHexFile subtracts
        /// _firmwareImageBaseAddress to get a buffer index, which only matches the IntelHexFile
        /// image when that file was read with the same base offset.
        /// </summary>
        protected UInt32 _firmwareImageBaseAddress;
        protected UInt32 _firmwareImageLength;
        protected UInt32 _firmwareCodeBaseAddress;
        protected UInt32 _firmwareChecksumAddress;
        protected UInt32 _firmwareVersionAddress;
        protected UInt32 _firmwareCodeLengthAddress;

        public abstract Boolean ParseFile(String filename);
        public abstract Boolean SwitchToBootloader();
        protected abstract String ReadFirmwareVersionFromDevice();
        public abstract Boolean UploadFirmwareCode(Boolean includeBootloader, IProgressReporter progressReporter = null);


        public Boolean HasValidFirmwareData { get; set; }

        /// <summary>
        /// Queries the communicator on every access, so after the parameterless constructor it
        /// dereferences null until SetCommunicator has run.
        /// </summary>
        public Boolean IsConnected
        {
            get { return _communicator.IsConnected(); }
        }

        /// <summary>
        /// Handlers are attached to whatever communicator is current when they are added.
        /// </summary>
        public event EventHandler ConnectionEndedEvent
        {
            add { _communicator.ConnectionEndedEvent += value; }
            remove { _communicator.ConnectionEndedEvent -= value; }
        }

        public String FileHash
        {
            get;
            set;
        }


        public FWUpdateController(Communication.ICommunicator communicator)
        {
            _communicator = communicator;
            // The bootloader is bound to the communicator at construction, so replacing it
            // requires SetCommunicator.
            _bootloaderAPI = new StmUsartBootloader(_communicator, 4000, 1);
        }

        public FWUpdateController()
        {
            // Here _communicator is still null; SetCommunicator must run before any bootloader
            // call.
            _bootloaderAPI = new StmUsartBootloader(_communicator, 4000, 1);
        }

        /// <summary>
        /// Replaces both the communicator and the bootloader object; ConnectionEndedEvent handlers
        /// added earlier stay on the old communicator.
        /// </summary>
        public void SetCommunicator(Communication.ICommunicator communicator)
        {
            _communicator = communicator;
            _bootloaderAPI = new StmUsartBootloader(_communicator, 4000, 1);
        }

        protected virtual UInt32 CalculateChecksum(IntelHexFile.MemoryRegion region, int offset, UInt32 imageBaseAddress)
        {
            Stm32Crc32Calculator crcCalculator = new Stm32Crc32Calculator();
            crcCalculator.Reset();

            Byte[] data = new Byte[1];
            UInt32 crc = 0;
            // Bytes are fed one at a time from offset to region end; the returned value is the
            // running CRC after the last byte, or 0 if none.
            for (int i = offset; i < region.Size; i++)
            {
                // Converts the absolute address to an index into the image buffer.
                _ihf.ReadMemory((UInt32)(region.StartAddress + i - imageBaseAddress), data, 0, 1);
                crc = crcCalculator.Calculate(data[0]);
            }

            return crc;
        }

        /// <summary>
        /// The version word holds the year in byte 0, the month in byte 1 and the minor in byte 2;
        /// none of these getters reads the top byte.
        /// </summary>
        public Byte GetFileFirmwareVersionYear(UInt32 version)
        {
            return (Byte)((version & 0x000000FF) >> 0);
        }

        public Byte GetFileFirmwareVersionMonth(UInt32 version)
        {
            return (Byte)((version & 0x0000FF00) >> 8);
        }

        public Byte GetFileFirmwareVersionMinor(UInt32 version)
        {
            return (Byte)((version & 0x00FF0000) >> 16);
        }

        public UInt32 GetFileFirmwareVersion()
        {
            // Returns 0 until ParseFile has set _ihf and _regions, and also when the version
            // address lies outside the image.
            return ReadUInt32FromHexFile(_firmwareVersionAddress, _firmwareImageBaseAddress);
        }

        public string GetFirmwareVersion()
        {
            UInt32 firmwareVersion = GetFileFirmwareVersion();

            // A zero version word, including a failed read, is reported as an empty string.
            if (firmwareVersion == 0)
                return string.Empty;

            StringBuilder fwVersionBuilder = new StringBuilder();

            fwVersionBuilder.Append("V");
            // Year is printed in decimal and the month and minor in one hex digit each, e.g.
            // 0x000C0317 gives "V23.3C".
            fwVersionBuilder.AppendFormat("{0:00}", GetFileFirmwareVersionYear(firmwareVersion));
            fwVersionBuilder.Append(".");
            // X1 sets a minimum width, not a maximum, so a byte above 0x0F prints as two digits,
            // e.g. 0x1F prints "1F".
            fwVersionBuilder.AppendFormat("{0:X1}", GetFileFirmwareVersionMonth(firmwareVersion));
            fwVersionBuilder.AppendFormat("{0:X1}", GetFileFirmwareVersionMinor(firmwareVersion));

            return fwVersionBuilder.ToString();
        }

        public UInt32 GetFileChecksum()
        {
            return ReadUInt32FromHexFile(_firmwareChecksumAddress, _firmwareImageBaseAddress);
        }

        public UInt32 GetFileCodeSize()
        {
            if (_regions == null || _regions.Count == 0)
                return 0;

            // With three or more regions the third is taken as the code region; otherwise the
            // first.
            if (_regions.Count < 3)
            {
                return _regions[0].Size;
            }
            else
            {
                return _regions[2].Size;
            }
        }

        protected UInt32 ReadUInt32FromHexFile(UInt32 memAddress, UInt32 firmwareBaseAddress)
        {
            if (_ihf == null || _regions == null)
                return 0;

            try
            {
                byte[] byteArr = new byte[4];
                // Little-endian read; any out-of-range address yields 0 through the catch.
                _ihf.ReadMemory(memAddress - firmwareBaseAddress, byteArr, 0, 4);
                return BitConverter.ToUInt32(byteArr, 0);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true at once when already connected; otherwise it starts the connection and
        /// reports whether the link is up afterwards.
        /// </summary>
        public bool Connect()
        {
            if (IsConnected)
                return true;

            _communicator.StartConnection();

            return _communicator.IsConnected();
        }

        void ThreadSafeDisposeReceiveVersionEvent()
        {
            // Leaves the field null, so the event must be recreated before the next use of the
            // field.
            lock (_receiveVersionEvent)
            {
                _receiveVersionEvent.Dispose();
                _receiveVersionEvent = null;
            }
        }

        public bool SendBaudrateDetector()
        {
            if (!IsConnected)
                return false;

            _bootloaderAPI.ClearReceiveBuffer();
            // The 200 ms pause below runs whether or not the configure command succeeded, and the
            // command's result is returned only after it.
            var result = _bootloaderAPI.SendConfigureUSARTCommand();
            Thread.Sleep(200);
            return result;
        }

        public String GetDeviceFirmwareVersion()
        {
            if (!IsConnected)
                return String.Empty;

            return ReadFirmwareVersionFromDevice();
        }

        /// <summary>
        /// Returns null when disconnected. The optional USART configure step here mirrors
        /// SendBaudrateDetector but ignores that command's result.
        /// </summary>
        public StmBootloaderVersion GetBootloaderVersion(bool sendUsartSelectionFirst = false)
        {
            if (!IsConnected)
                return null;

            if (sendUsartSelectionFirst)
            {
                _bootloaderAPI.ClearReceiveBuffer();
                _bootloaderAPI.SendConfigureUSARTCommand();
                Thread.Sleep(200);
            }


            _bootloaderAPI.ClearReceiveBuffer();
            return _bootloaderAPI.GetVersion();
        }

        /// <summary>
        /// Fetches device information before every erase. Null information gives false, while a
        /// device without ERASE_COMMAND throws NotSupportedException, so callers must handle both
        /// outcomes.
        /// </summary>
        public Boolean MassErase()
        {
            if (!IsConnected)
                return false;

            _bootloaderAPI.ClearReceiveBuffer();
            StmDeviceInformation deviceInformation = _bootloaderAPI.GetDeviceInformation();
            if (deviceInformation == null)
            {
                return false;
            }
            else if (deviceInformation.SupportedCommands.Contains(StmCommand.ERASE_COMMAND))
            {
                _bootloaderAPI.ClearReceiveBuffer();
                return _bootloaderAPI.GlobalEraseCommand();
            }
            else
            {
                throw new NotSupportedException("This device does not support the mass erase command.");
            }
        }

        /// <summary>
        /// Erases pages 0 through n - 1; n = 0 produces an empty page list, which is still sent
        /// through ErasePages(Byte[]).
        /// </summary>
        public Boolean ErasePages(Byte n)
        {
            return ErasePages((byte)0, n);
        }

        /// <summary>
        /// The sum is computed as an int, so start 200 with n 100 gives 300 and takes the 16-bit
        /// path instead of wrapping.
        /// </summary>
        public Boolean ErasePages(Byte start, Byte n)
        {
            // Page numbers above 255 do not fit a byte, so the 16-bit overload is used.
            if (start + n > 255)
            {
                return ErasePages((UInt16)start, (UInt16)n);
            }
            else
            {
                // Index i - start fills the array from 0, e.g. start 5 and n 3 give pages 5, 6 and
                // 7.
                Byte[] pagesToErase = new Byte[n];
                // start + n is at most 255 here, so the byte counter cannot wrap.
                for (Byte i = start; i < start + n; i++)
                {
                    pagesToErase[i - start] = i;
                }
                return ErasePages(pagesToErase);
            }
        }

        /// <summary>
        /// This byte variant requires ERASE_COMMAND, while the UInt16 variant requires
        /// EXTENDED_ERASE_COMMAND; a device that lists only one of them throws
        /// NotSupportedException on the other path.
        /// </summary>
        public Boolean ErasePages(Byte[] pagesToErase)
        {
            if (!IsConnected)
                return false;

            _bootloaderAPI.ClearReceiveBuffer();
            StmDeviceInformation deviceInformation = _bootloaderAPI.GetDeviceInformation();
            if (deviceInformation == null)
            {
                return false;
            }
            else if (deviceInformation.SupportedCommands.Contains(StmCommand.ERASE_COMMAND))
            {
                _bootloaderAPI.ClearReceiveBuffer();
                return _bootloaderAPI.EraseMemoryCommand(pagesToErase);
            }
            else
            {
                throw new NotSupportedException("This device does not support the erase command.");
            }
        }

        /// <summary>
        /// Lists pages start through start + n - 1, e.g. start 250 and n 10 give pages 250 to 259.
        /// </summary>
        public Boolean ErasePages(UInt16 start, UInt16 n)
        {
            UInt16[] pagesToErase = new UInt16[n];
            for (UInt16 i = start; i < start + n; i++)
            {
                pagesToErase[i - start] = i;
            }
            return ErasePages(pagesToErase);

        }

        /// <summary>
        /// Like the byte variant, this asks for device information before each erase and throws
        /// NotSupportedException when the extended erase command is not listed.
        /// </summary>
        public Boolean ErasePages(UInt16[] pagesToErase)
        {
            if (!IsConnected)
                return false;

            Logging.Debug("Erase pages");

            _bootloaderAPI.ClearReceiveBuffer();
            Logging.Debug("GetDeviceIfno");
            StmDeviceInformation deviceInformation = _bootloaderAPI.GetDeviceInformation();
            if (deviceInformation == null)
            {
                Logging.Debug("No device info");
                return false;
            }
            else if (deviceInformation.SupportedCommands.Contains(StmCommand.EXTENDED_ERASE_COMMAND))
            {
                Logging.Debug("Extended erase command supported");
                _bootloaderAPI.ClearReceiveBuffer();
                // Timeout grows with the page count: 80 per page, e.g. 10 pages gives 800.
                return _bootloaderAPI.ExtendedEraseCommand(pagesToErase, pagesToErase.Length * 80);
            }
            else
            {
                throw new NotSupportedException("This device does not support the erase command.");
            }
        }

        /// <summary>
        /// Unlike the other bootloader wrappers, this sends its command without checking
        /// IsConnected first. A loaded file with no start-linear-address record has
        /// LinearStartAddress 0, so the jump goes to 0.
        /// </summary>
        public Boolean JumpToUserCode(Boolean jumpToLinearStartAddress = true, UInt32 address = 0x0)
        {
            _bootloaderAPI.ClearReceiveBuffer();
            // Defaults to the start address from the hex file; the explicit address is used only
            // when no file is loaded or jumpToLinearStartAddress is false.
            return _bootloaderAPI.GoToAddress(jumpToLinearStartAddress && _ihf != null ? _ihf.LinearStartAddress : address);
        }

        public void Disconnect()
        {
            // FirmwareUpdater.CancelAsync and GetDeviceFirmwareVersion call this directly to end
            // the link.
            _communicator.StopCommunication();
        }
    }
}
