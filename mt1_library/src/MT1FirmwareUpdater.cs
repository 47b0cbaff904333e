/*
 * Runs an MT1 firmware update on the background worker thread. The steps are connect, parse the
 * file, switch to bootloader, read the bootloader version, erase, write, jump to the application,
 * then report the new version. Each stage raises state and progress events through the base class
 * helpers, and fixed sleeps space out the device commands. Any exception ends the attempt,
 * disconnects and starts again from Connect until the retries run out. Cancellation is checked
 * between stages, and ReportProgress rescales writing progress so it continues from the erase
 * milestone.
 */
using cf_firmware_update_controller;
using System;
using System.ComponentModel;
using System.Text;
using System.Threading;

namespace mt1_library
{
    /// <summary>
    /// Runs the bootloader update for the MT1. Progress goes 5 for bootloader switch, 10 for
    /// version read, 15 for erase, then 15 to 100 while writing.
    /// </summary>
    public class MT1FirmwareUpdater : FirmwareUpdater
    {
        /// <summary>
        /// Progress milestones in percent, raised in increasing order as the update passes each
        /// stage.
        /// </summary>
        private const int MT1_PROGRESS_BOOTLOADER_SWITCH = 5;
        private const int MT1_PROGRESS_BOOTLOADER_SWTICHED = 10;
        private const int MT1_PROGRESS_MEMORY_ERASED = 15;
        /// <summary>
        /// Erasing starts at page 0x100 and covers 186 pages.
        /// </summary>
        private const ushort MT1_START_OF_SECOND_BANK = 0x100;
        /// <summary>
        /// Passed with MT1_START_OF_SECOND_BANK to ErasePages as the starting page and the page
        /// count.
        /// </summary>
        private const ushort MT1_MAX_NUM_OF_PAGES_FOR_FW = 186;
        
        /// <summary>
        /// Shown on every cancel path inside the loop, and again when the loop ends without
        /// success.
        /// </summary>
        private readonly string MT1_UDPATE_CANCELLED = "Update cancelled! Restart it.";

        /// <summary>
        /// Adds no state of its own; the controller is handed to the base class, which the update
        /// loop reaches as _updateController.
        /// </summary>
        public MT1FirmwareUpdater(FWUpdateController fWUpdateController) : base(fWUpdateController)
        {
        }

        /// <summary>
        /// Maps writing progress from 0 to 100 onto 15 to 100 of the whole update. For example, 40
        /// becomes (int)(0.85*40)+15 = 49.
        /// </summary>
        public override void ReportProgress(int progress, string status)
        {
            //Calculate the progress since we are already 15% done writing the firmware file starts at 15%,
            //therefore total update progress is up to 85%
            int progresssWritingFirmwareFile = (int)(0.85 * progress);
            // Offsets the scaled value past the erase milestone, so writing progress 0 becomes 15.
            // The status text is not passed on; only the number reaches the progress event.
            progresssWritingFirmwareFile = progresssWritingFirmwareFile + MT1_PROGRESS_MEMORY_ERASED;
            OnFirmwareUpdateProgressChangedEvent(progresssWritingFirmwareFile);
        }

        /// <summary>
        /// Runs as the BackgroundWorker's DoWork, so every state, progress and finished event here
        /// is raised from the worker thread.
        /// </summary>
        protected override void bwUpdate_DoWork(object sender, DoWorkEventArgs e)
        {            
            // Counting down a local copy leaves _numOfRetries untouched, so the next run starts
            // with the full count. With 3 retries, three failed attempts bring this to 0.
            int numOfRetries = _numOfRetries;
            // Each failed attempt, meaning any exception, uses up one retry and restarts from
            // Connect. A cancel returns immediately without raising the cancelled event.
            while (numOfRetries > 0 && !_bwUpdate.CancellationPending)
            {
                try
                {
                    Daldemex.SoltaRia.Utils.Logging.Info("Try to update device");

                    // Each attempt opens its own connection. It is closed again on success, on a
                    // parse failure and in the catch below.
                    _updateController.Connect();

                    // When parsing returns false, the whole stage sequence is skipped and the
                    // method returns after Disconnect without a retry.
                    if (_updateController.ParseFile(_firmwareFile))
                    {
                        Daldemex.SoltaRia.Utils.Logging.Info("Parsing firmware file succeeded");
                        OnFirmwareUpdateStateChangedEvent(SWTCHING_TO_BOOTLOADER);

                        // Cancellation is only noticed at checks like this one between stages, not
                        // during the sleeps or the upload. These returns skip the Disconnect at
                        // the end of the try.
                        if (_bwUpdate.CancellationPending)
                        {
                            Daldemex.SoltaRia.Utils.Logging.Warn("Update cancelled!");
                            OnFirmwareUpdateStateChangedEvent(MT1_UDPATE_CANCELLED);
                            return;                            
                        }

                        // A false result only skips the progress event and the log line; the
                        // update still goes on to the version request.
                        if (_updateController.SwitchToBootloader())
                        {
                            OnFirmwareUpdateProgressChangedEvent(MT1_PROGRESS_BOOTLOADER_SWITCH);
                            Daldemex.SoltaRia.Utils.Logging.Info("Switched to bootloader");                            
                        }

                        if (_bwUpdate.CancellationPending)
                        {
                            Daldemex.SoltaRia.Utils.Logging.Warn("Update cancelled!");
                            OnFirmwareUpdateStateChangedEvent(MT1_UDPATE_CANCELLED);
                            return;
                        }

                        // Gives the device time to re-enumerate in bootloader mode before it is
                        // asked for its version. This wait also happens when SwitchToBootloader
                        // returns false.
                        Thread.Sleep(4000);

                        OnFirmwareUpdateStateChangedEvent(FETCHING_BOOTLOADER_VERSION);

                        cf_stm_usart_bootloader.Model.StmBootloaderVersion bootloaderVersion = null;

                        // The filter on the catch below lets the FirmwareUpdateException thrown
                        // for a null version pass through unchanged. Any other exception from
                        // GetBootloaderVersion is turned into a new FirmwareUpdateException.
                        // Either way the outer catch counts one retry.
                        try
                        {
                            bootloaderVersion = _updateController.GetBootloaderVersion(false);
                            if (bootloaderVersion == null)
                            {
                                OnFirmwareUpdateStateChangedEvent(BOOTLOADER_NO_RESPONSE);
                                Thread.Sleep(1000);
                                _updateController?.Disconnect();
                                Daldemex.SoltaRia.Utils.Logging.Error("Bootloader did not respond with version");
                                throw new FirmwareUpdateException("Bootloader did not respond");
                            }

                            Daldemex.SoltaRia.Utils.Logging.Info("Bootloader responded with version " + bootloaderVersion.ToString());
                        }
                        catch (Exception ex) when (!(ex is FirmwareUpdateException))
                        {
                            OnFirmwareUpdateStateChangedEvent(ERROR_GETTING_BOOTLOADER_VERSION);
                            _updateController?.Disconnect();
                            Daldemex.SoltaRia.Utils.Logging.Error("Getting bootloader version failed");
                            throw new FirmwareUpdateException("Getting bootloader version failed");
                        }

                        // The version is known to be non-null here, because the null case threw
                        // above.
                        OnFirmwareUpdateProgressChangedEvent(MT1_PROGRESS_BOOTLOADER_SWTICHED);
                        OnFirmwareUpdateStateChangedEvent(BOOTLOADER_VERSION + bootloaderVersion.ToString());

                        if (_bwUpdate.CancellationPending)
                        {
                            Daldemex.SoltaRia.Utils.Logging.Warn("Update cancelled!");
                            OnFirmwareUpdateStateChangedEvent(MT1_UDPATE_CANCELLED);
                            return;
                        }

                        Thread.Sleep(400);

                        OnFirmwareUpdateStateChangedEvent(ERASING_MEMORY); 

                        // This uses the same filter pattern as the version request. A false result
                        // and an exception from ErasePages get different state messages but both
                        // fail the attempt.
                        try
                        {
                            if (!_updateController.ErasePages(MT1_START_OF_SECOND_BANK, MT1_MAX_NUM_OF_PAGES_FOR_FW))
                            {
                                Daldemex.SoltaRia.Utils.Logging.Debug("Erase pages failed!");
                                OnFirmwareUpdateStateChangedEvent(ERASING_MEMORY_FAILED);
                                _updateController?.Disconnect();
                                Daldemex.SoltaRia.Utils.Logging.Error("Erasing memory failed");
                                throw new FirmwareUpdateException("Erasing memory failed");
                            }                            
                            Daldemex.SoltaRia.Utils.Logging.Info("Memory erased");
                        }
                        catch (Exception ex) when (!(ex is FirmwareUpdateException))
                        {
                            OnFirmwareUpdateStateChangedEvent(ERASE_MEMORY_NOT_POSSIBLE);
                            _updateController?.Disconnect();
                            Daldemex.SoltaRia.Utils.Logging.Error("Erase memory not possible. Exception:" + ex);
                            throw new FirmwareUpdateException("Erase memory not possible");
                        }

                        if (_bwUpdate.CancellationPending)
                        {
                            Daldemex.SoltaRia.Utils.Logging.Warn("Update cancelled!");
                            OnFirmwareUpdateStateChangedEvent(MT1_UDPATE_CANCELLED);
                            return;
                        }

                        Thread.Sleep(200);
                        
                        // Progress is reported as 15 just before writing, which matches the offset
                        // ReportProgress adds, so the bar does not jump back when writing reports
                        // start.
                        OnFirmwareUpdateProgressChangedEvent(MT1_PROGRESS_MEMORY_ERASED);
                        OnFirmwareUpdateStateChangedEvent(WRITING_FIRMWARE);                       

                        // Passes this instance, whose ReportProgress override rescales 0 to 100
                        // writing progress onto the 15 to 100 band.
                        if (!_updateController.UploadFirmwareCode(false, this))
                        {
                            OnFirmwareUpdateStateChangedEvent(WRITING_FAILED);
                            _updateController?.Disconnect();
                            Daldemex.SoltaRia.Utils.Logging.Error("Writing memory failed");
                            throw new FirmwareUpdateException("Writing memory failed");
                        }

                        Daldemex.SoltaRia.Utils.Logging.Info("Firmware uploaded");
                       
                        if (_bwUpdate.CancellationPending)
                        {
                            Daldemex.SoltaRia.Utils.Logging.Warn("Update cancelled!");
                            OnFirmwareUpdateStateChangedEvent(MT1_UDPATE_CANCELLED);
                            return;
                        }

                        // From here on no failure handling differs from the other stages; an
                        // exception from the jump or the version getters still falls to the outer
                        // catch and counts a retry.
                        OnFirmwareUpdateStateChangedEvent(JUMP_TO_APPLICATION); 
                        //Wait a little bit before jump to application, since we are distracting the ProgressChanged-calls
                        Thread.Sleep(100);
                       
                        Daldemex.SoltaRia.Utils.Logging.Info("Jump to application");
                        // The cancel check above is the last one, so a cancel after this point
                        // does not stop the jump.
                        _updateController.JumpToUserCode(true, 0u);                        
                        Thread.Sleep(1000);                         
                        // Builds the version string as "V" followed by the year, then month and
                        // minor as one hex digit each. For example, year 21, month 10, minor 3
                        // gives "V21.A3".
                        uint fileFirmwareVersion = _updateController.GetFileFirmwareVersion();
                        StringBuilder versionBuilder = new StringBuilder();                        
                        versionBuilder.Append("V");
                        versionBuilder.Append(_updateController.GetFileFirmwareVersionYear(fileFirmwareVersion));
                        versionBuilder.Append(".");
                        versionBuilder.AppendFormat("{0:X1}", _updateController.GetFileFirmwareVersionMonth(fileFirmwareVersion));
                        versionBuilder.AppendFormat("{0:X1}", _updateController.GetFileFirmwareVersionMinor(fileFirmwareVersion));             
                        Daldemex.SoltaRia.Utils.Logging.Info("New version is " + versionBuilder.ToString()); 
                        // The finished event gets the same string that was logged, built from
                        // GetFileFirmwareVersion's value.
                        OnFirmwareUpdateFinishedEvent(versionBuilder.ToString());
                    }

                    // This is reached on success and also when parsing fails. A parse failure ends
                    // the update without any finished or cancelled event.
                    _updateController?.Disconnect();
                    return;
                }
                catch (Exception ex)
                {
                    // Every exception ends up here, including the FirmwareUpdateExceptions raised
                    // by the stages. Those stages have already called Disconnect, so it is called
                    // a second time.
                    Daldemex.SoltaRia.Utils.Logging.Error("error on update " + ex);
                    _updateController?.Disconnect();
                    numOfRetries--;
                }
            }

            // Retries that run out also count as cancelled.
            if (numOfRetries == 0 || _bwUpdate.CancellationPending)
            {
                // Reached only when the loop ends without a return, either because retries ran out
                // or because a cancel was seen at the top of the loop. If _numOfRetries starts at
                // 0, this fires without any attempt being made.
                OnFirmwareUpdateStateChangedEvent(MT1_UDPATE_CANCELLED);
                OnFirmwareUpdateCancelledEvent();
            }
        }
    }
}
