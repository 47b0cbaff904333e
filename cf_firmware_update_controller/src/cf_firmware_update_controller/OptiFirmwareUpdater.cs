/*
 * Runs the Opti update on a background worker, in a fixed order: connect, parse the file, send the
 * baud-rate detector, read the bootloader version, erase flash, upload the user code, jump to the
 * application and report the file's version. Each step raises state and progress events. A failing
 * step disconnects and throws FirmwareUpdateException, which the outer catch logs before the whole
 * sequence starts again, for up to _numOfRetries attempts. ReportProgress is handed to
 * UploadFirmwareCode as its progress reporter, so upload progress reaches listeners already
 * rescaled into the 15..100 band.
 */
using cf_stm_usart_bootloader.Model;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;

namespace cf_firmware_update_controller
{
    using Daldemex.SoltaRia.Utils;
    /// <summary>
    /// Firware updater for the OptiDevice (OptiPlusPlus)
    /// 
    /// </summary>
    public class OptiFirmwareUpdater : FirmwareUpdater
    {
        /// <summary>
        /// Used in the erase call below. Without the bootloader, pages 2 to 62 are erased.
        /// </summary>
        private const byte NUMBER_OF_PAGES_TO_ERASE = 63;

        /// <summary>
        /// Fixed progress marks for the steps before writing. Writing then fills the range from 15
        /// to 100.
        /// </summary>
        private const int OPTI_PROGRESS_BOOTLOADER_SWITCH = 5;

        private const int OPTI_PROGRESS_BOOTLOADER_VERSION = 10;

        private const int OPTI_PROGRESS_MEMORY_ERASED = 15;

        #region Constructor
        public OptiFirmwareUpdater(FWUpdateController fwUpdateController) 
            : base( fwUpdateController)
        {
        }
        #endregion

        #region Override members
        /// <summary>
        /// bwUpdate_DoWork() override
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void bwUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            // i counts down from _numOfRetries, so i == 1 marks the last attempt. With
            // _numOfRetries at zero or below, the body never runs and no event is raised.
            for (int i = _numOfRetries; i > 0; i--)
            {
                try
                {

                    // Each attempt reconnects, because every failure path disconnects before it
                    // throws.
                    _updateController.Connect();
                    // When ParseFile returns false, the attempt skips every step, disconnects and
                    // breaks out of the loop, with no finished or cancelled event and no retry.
                    if (_updateController.ParseFile(_firmwareFile))
                    {
                        // Always false here. Flash is then erased from page 2 on, and only the
                        // user-code region is written.
                        bool includeBootloader = false;

                        /* switch to bootloader */
                        OnFirmwareUpdateStateChangedEvent(SWTCHING_TO_BOOTLOADER);
                        OnFirmwareUpdateProgressChangedEvent(OPTI_PROGRESS_BOOTLOADER_SWITCH);

                        // Send Standard Detector Baudrate
                        _updateController.SendBaudrateDetector();
                        // Gives the bootloader time to take the detector byte before the version
                        // request.
                        Thread.Sleep(200);
                        OnFirmwareUpdateStateChangedEvent(FETCHING_BOOTLOADER_VERSION);
                        StmBootloaderVersion stmBl = null;
                        /* get bootloader version */
                        
                        try
                        {
                            stmBl = _updateController.GetBootloaderVersion(false);
                            // A null result means no reply. The when filter on the catch below
                            // lets this FirmwareUpdateException pass through unchanged, while any
                            // other exception from the call is replaced by the generic "Getting
                            // bootloader version failed".
                            if (stmBl == null)
                            {
                                OnFirmwareUpdateStateChangedEvent(BOOTLOADER_NO_RESPONSE);
                                Thread.Sleep(1000);
                                _updateController?.Disconnect();
                                throw new FirmwareUpdateException("Bootloader did not respond");
                            }
                        }
                        catch (Exception ex) when (!(ex is FirmwareUpdateException))
                        {
                            OnFirmwareUpdateStateChangedEvent(ERROR_GETTING_BOOTLOADER_VERSION);
                            _updateController?.Disconnect();
                            throw new FirmwareUpdateException("Getting bootloader version failed");
                        }
                        OnFirmwareUpdateProgressChangedEvent(OPTI_PROGRESS_BOOTLOADER_VERSION);
                        // stmBl is non-null here, because both failure paths above throw.
                        OnFirmwareUpdateStateChangedEvent(BOOTLOADER_VERSION + stmBl.ToString());
                        Thread.Sleep(400);

                        /* erase flash */
                        OnFirmwareUpdateStateChangedEvent(ERASING_MEMORY);
                        
                        try
                        {
                            bool res = true;
                            // includeBootloader is always false above, so only the else branch
                            // runs and the bootloader pages are kept.
                            if (includeBootloader)
                            {
                                res = _updateController.ErasePages(NUMBER_OF_PAGES_TO_ERASE);
                            }
                            else
                            {
                                // The second argument is 63 - 1 = 62.
                                res = _updateController.ErasePages(2, NUMBER_OF_PAGES_TO_ERASE - 1);
                            }

                            // A false result and an exception from ErasePages lead to different
                            // state events, ERASING_MEMORY_FAILED and ERASE_MEMORY_NOT_POSSIBLE,
                            // but both end the attempt.
                            if (!res)
                            {
                                OnFirmwareUpdateStateChangedEvent(ERASING_MEMORY_FAILED);
                                _updateController?.Disconnect();
                                throw new FirmwareUpdateException("Erasing memory failed");
                            }
                        }
                        catch (Exception ex) when (!(ex is FirmwareUpdateException))
                        {
                            OnFirmwareUpdateStateChangedEvent(ERASE_MEMORY_NOT_POSSIBLE);
                            _updateController?.Disconnect();
                            throw new FirmwareUpdateException("Erase memory not possible");
                        }
                        Thread.Sleep(100);
                        OnFirmwareUpdateProgressChangedEvent(OPTI_PROGRESS_MEMORY_ERASED);
                        OnFirmwareUpdateStateChangedEvent(WRITING_FIRMWARE);

                        // Passing this makes each block's progress arrive through the
                        // ReportProgress override below, so the bar continues from 15.
                        if (!_updateController.UploadFirmwareCode(includeBootloader, this))
                        {
                            OnFirmwareUpdateStateChangedEvent(WRITING_FAILED);
                            _updateController?.Disconnect();
                            throw new FirmwareUpdateException("Writing memory failed");
                        }

                        /* jump to application code */

                        OnFirmwareUpdateStateChangedEvent(JUMP_TO_APPLICATION);
                        Thread.Sleep(100);
                        // The jump comes only after a successful upload, since a failed write
                        // throws above.
                        _updateController.JumpToUserCode(true, 0u);
                        Thread.Sleep(1000);

                        // Month and minor are printed as two hex digits, so a value of 0x09 shows
                        // as "09" and a value of 0x12 shows as "12".
                        uint firmwareVersion = _updateController.GetFileFirmwareVersion();
                        // Builds the finished message from the parsed file, not from the device.
                        // For example, year 19, month 0x09 and minor 0x01 give "V19.0901".
                        StringBuilder sb = new StringBuilder();
                        sb.Append("V");
                        sb.Append(_updateController.GetFileFirmwareVersionYear(firmwareVersion));
                        sb.Append(".");
                        sb.AppendFormat("{0:x2}", _updateController.GetFileFirmwareVersionMonth(firmwareVersion));
                        sb.AppendFormat("{0:x2}", _updateController.GetFileFirmwareVersionMinor(firmwareVersion));
                        OnFirmwareUpdateFinishedEvent(sb.ToString());
                    }
                    // Reached after a full update or when ParseFile returned false. In both cases
                    // the break below ends the retry loop.
                    _updateController?.Disconnect();
                }
                catch (Exception ex)
                {
                    Logging.Error("error on update " + ex);
                    // Disconnects again, since an exception from Connect, ParseFile or the upload
                    // can arrive here without an earlier disconnect.
                    _updateController?.Disconnect();
                    // As for the MT1, retries that run out count as cancelled.
                    if (i == 1)
                        OnFirmwareUpdateCancelledEvent();
                    // Skips the break, so the next attempt starts over from Connect and ParseFile.
                    continue;
                }
               break;
            }
        }
        /// <summary>
        /// Maps upload progress 0..100 onto 15..100: (int)(0.85*p)+15, so 50 gives 57 and 100 gives
        /// 100.
        /// </summary>
        public override void ReportProgress(int progress, string status)
        {
            
            // The result is truncated, not rounded. Progress 1 gives (int)0.85 = 0, which becomes
            // 15, and 99 gives 84, which becomes 99.
            int deviceUpdatePercent = (int) (0.85*progress);
            deviceUpdatePercent = deviceUpdatePercent + OPTI_PROGRESS_MEMORY_ERASED;
            OnFirmwareUpdateProgressChangedEvent(deviceUpdatePercent);
        }
        #endregion
    }
}
