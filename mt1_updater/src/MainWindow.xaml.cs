/*
 * Updates the firmware of a USB-connected device from a hex file. The file is chosen by the user,
 * passed on the command line or by a hosting consumer, or downloaded as a zip archive and
 * extracted into a per-process temp folder. USB connect and disconnect events set the current
 * device and read its version through Connect. CheckVersion compares that version as text with the
 * version read from the file, and ActivateUpdate and the bound properties then drive the buttons.
 * Starting an update checks the file name against the device's registered names and passes the
 * file to the firmware updater, whose events report state, progress and completion. Downloads
 * block on a modal progress dialog guarded by a watchdog worker, and results go to the consumer
 * when the USB controller is stopped.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using cf_firmware_update_controller;
using cf_firmware_update_controller.Communication;

using mt1_library;

using SoftwareUpdate;
using System.Collections.Generic;

namespace mt1_updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Process name counted by CheckProcesses and DeleteWorkingDirectory; the count includes
        /// the current process, so a value above one means another updater instance is running.
        /// </summary>
        private const string              PROCESS_NAME_UPDATER            = "soltaria_updater";
        /// <summary>
        /// Watchdog period in milliseconds: if no download progress event arrives within one 10000
        /// ms period, DoWorkDownloadWatchdog cancels the download.
        /// </summary>
        private const int                 DOWNLOAD_WATCHDOG_INTERVALL     =  10000;

        private string                    _firmwwareFile;
        private string                    _updateInfo;
        private int                       _progress;

        private bool                      _isUpdateEnabled;
        private string                    _deviceVersion;
        private string                    _firmwareVersion;
        private bool                      _isFileDialogEnabled;
        private string                    _titleText;
        private bool                      _isInternetDownloadChecked;
        private bool                      _isManualFirmwareChecked;
        private string                    _copyToClipboard;
        /// <summary>
        /// Current device. It is set to DeviceFactory.Create() at start and on disconnect, and to
        /// the connected device on connect. Its hex and archive names decide which firmware files
        /// are accepted, and its COM port is used by Connect.
        /// </summary>
        public  FirmwareDevice            Device { get; private set; }


        /// <summary>
        /// _updateController carries the serial communicator set in Connect; _fwUpdater wraps it
        /// and raises the state, progress, finished and cancelled events handled below.
        /// </summary>
        private FirmwareUpdater           _fwUpdater = null;
        private FWUpdateController        _updateController = null;
        private USBDeviceController       _controller = null;
        /// <summary>
        /// Set true by the USB connected event and false on disconnect or a failed Connect; read by
        /// TryToStartAutoUpdate, ActivateUpdate and the restart watchdog thread.
        /// </summary>
        private bool                      _isDeviceConnected = false;
        private bool                      _wasUpdatedSuccessfully = false;
        /// <summary>
        /// Receives an UpdateResult when the updater stops its USB controller; stays null in the
        /// solo start.
        /// </summary>
        private IConsumer                 _consumer;

        /// <summary>
        /// Holds different values depending on the step: the extracted hex path after
        /// ExtractZipFile, the download URL just before DownloadZipFirmwareFile, and the local
        /// archive path during and after the download.
        /// </summary>
        private string _file;
        private DownloadProgress          _downloadProgress = null;
        private WebClient                 _webClient = null;
        /// <summary>
        /// Milliseconds the restart watchdog waits for the device to disconnect after an update
        /// before asking the user to restart it.
        /// </summary>
        private readonly long             TIMEOUT_SHOW_RESTART_INFO = 10000;
        private BackgroundWorker          _bwDownloadWatchdog = null;
        /// <summary>
        /// Set true by each progress event and cleared by the watchdog in every period; if the flag
        /// is still false at the next check, no progress arrived in between.
        /// </summary>
        private bool                      _resetWatchdog = false;
        /// <summary>
        /// Replaced by CreateWorkingDirectory with a per-process folder under the temp path that
        /// always ends in a backslash, because file names are appended to it directly.
        /// </summary>
        private string                    _workingDir = @"C:/temp/";
        /// <summary>
        /// Polled by DownloadZipFirmwareFile; only the completion, cancel, watchdog and
        /// start-failure paths move it out of DOWNLOAD_IN_PROGRESS.
        /// </summary>
        private DownloadState             _downloadState = DownloadState.NO_DOWNLOAD_STARTED;
        /// <summary>
        /// Prefix of the working directory name; the process id is appended, and
        /// DeleteWorkingDirectory matches old folders by the same prefix followed by a wildcard.
        /// </summary>
        private const string              BASE_WORKING_DIR_NAME = "daldemex_soltaria_updater_pid";
        
        private enum DownloadState
        {
            NO_DOWNLOAD_STARTED,
            DOWNLOAD_IN_PROGRESS,
            DOWNLOAD_FINISHED,
            DOWNLOAD_CANCELLED,
            DOWNLOAD_ERROR
        }
        /// <summary>
        /// States of the restart watchdog thread: it waits for a disconnect followed by a
        /// reconnect, or times out into MSG_BOX_WAS_SHOWN.
        /// </summary>
        private enum UpdateFinishConnectionState
        {
            DEVICE_NOT_RESTARTED,
            DEVICE_DISCONNECTED,
            DEVICE_RESTARTED,
            MSG_BOX_WAS_SHOWN,
        }
        /// <summary>
        /// Result of CheckVersion; VERSION_RESULT_DEVICE_LOWER is returned for any difference
        /// between the two version strings, not only for a lower device version.
        /// </summary>
        private enum CheckVersionResult
        {
            VERSION_RESULT_NO_VERSION_LOADED,
            VERSION_RESULT_UPTODATE,
            VERSION_RESULT_DEVICE_LOWER,
            VERSION_RESULT_NO_DEVICE_CONNECTED
        }
        private class FirmwareDownloadInfo
        {
            public string URL { get; set; }
            public string FileNameZip { get; set; }

            public string FileNameHex { get; set; }
        }

        /// <summary>
        /// Bindable properties: each setter stores the value and raises PropertyChanged with the
        /// property name so that the WPF bindings refresh.
        /// </summary>
        public string FirmwareFile
        {
            get => _firmwwareFile;

            set
            {
                _firmwwareFile = value;
                OnPropertyChanged("FirmwareFile");
            }
        }
        public string UpdateInfo
        {
            get => _updateInfo;

            set
            {
                _updateInfo = value;
                OnPropertyChanged("UpdateInfo");
            }
        }
        public int Progress
        {
            get => _progress;

            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }
        public bool IsUpdateEnabled
        {
            get => _isUpdateEnabled;

            set
            {
                _isUpdateEnabled = value;
                OnPropertyChanged("IsUpdateEnabled");
            }
        }

        public string DeviceVersion
        {
            get => _deviceVersion;

            set
            {
                _deviceVersion = value;
                OnPropertyChanged("DeviceVersion");
            }
        }
        public string FirmwareVersion
        {
            get => _firmwareVersion;

            set
            {
                _firmwareVersion = value;
                OnPropertyChanged("FirmwareVersion");
            }
        }
        public bool IsFileDialogEnabled
        {
            get=> _isFileDialogEnabled;

            set
            {
                _isFileDialogEnabled = value;
                OnPropertyChanged("IsFileDialogEnabled");
                // IsSelectFirmwareButtonEnabled is computed from this value and
                // IsManualFirmwareChecked and has no setter of its own, so its change must be
                // raised here too.
                OnPropertyChanged("IsSelectFirmwareButtonEnabled");
            }
        }
        public string TitleText
        {
            get => _titleText;

            set
            {
                _titleText = value;
                OnPropertyChanged("TitleText");
            }
        }
        public bool IsInternetDownloadChecked
        {
            get => _isInternetDownloadChecked;

            set
            {
                _isInternetDownloadChecked = value;
                OnPropertyChanged("IsInternetDownloadChecked");
            }
        }
        public bool IsManualFirmwareChecked
        {
            get => _isManualFirmwareChecked;

            set
            {
                _isManualFirmwareChecked = value;
                OnPropertyChanged("IsManualFirmwareChecked");
                OnPropertyChanged("IsSelectFirmwareButtonEnabled");
            }
        }
        public string CopyToClipboard
        {
            get => _copyToClipboard;

            set
            {
                _copyToClipboard = value;
                OnPropertyChanged("CopyToClipboard");
            }
        }
        /// <summary>
        /// True only in manual mode while the file dialog is enabled; during an update
        /// IsFileDialogEnabled is false, so the select button is disabled even in manual mode.
        /// </summary>
        public bool IsSelectFirmwareButtonEnabled => IsFileDialogEnabled && IsManualFirmwareChecked;


        /// <summary>
        /// Used when another component hosts the updater. initMainWindow runs before _consumer is
        /// assigned, so an update started from a command line argument during init reports to no
        /// consumer. Exceptions during setup are only logged.
        /// </summary>
        public MainWindow(bool startAutoUpdate, bool checkFirmwareVersion, bool closeUpdaterIfNoUpdateNecessary, string firmwareFile, IConsumer consumer)
        {
            CheckProcesses();
            InitializeComponent();
            Daldemex.SoltaRia.Utils.Logging.Info($"Update called by reference with parameters: startAutoUpdate={startAutoUpdate} firmwareFile={firmwareFile}");

            try
            {
                initMainWindow(localStart: false);

                // With auto update and a given file, a zip is extracted and its hex path is used.
                // If extraction fails, or the path does not contain ".zip", the given path is used
                // as it is. Otherwise the last file stored in the settings is restored.
                if (startAutoUpdate && !String.IsNullOrEmpty(firmwareFile))
                {
                    if (firmwareFile.Contains(".zip") && ExtractZipFile(firmwareFile))
                        FirmwareFile = _file;
                    else
                        FirmwareFile = firmwareFile;
                }
                else
                {
                    FirmwareFile = mt1_updater.Properties.Settings.Default.LastFirmwareFile;
                }

                _consumer = consumer;

                if (startAutoUpdate)
                {
                    // The file version must be read before TryToStartAutoUpdate, because
                    // CheckVersion compares it with the device version.
                    ActualizeFirmwareVersion();
                    TryToStartAutoUpdate(FirmwareFile, checkFirmwareVersion, closeUpdaterIfNoUpdateNecessary);
                }
            }
            catch (Exception e)
            {
                Daldemex.SoltaRia.Utils.Logging.Error(e, "");
            }
        }
        /// <summary>
        /// Solo start: initialization and the software update check run on a new thread, so the
        /// constructor returns and the window can show; exceptions there are only logged.
        /// </summary>
        public MainWindow()
        {
            CheckProcesses();
            InitializeComponent();
            Daldemex.SoltaRia.Utils.Logging.Info("Start updater solo");

            new System.Threading.Thread(() =>
            {
                try
                {
                    initMainWindow(localStart: true);
                    CheckSoftwareUpdate();
                }
                catch (Exception e)
                {
                    Daldemex.SoltaRia.Utils.Logging.Error(e, "");
                }
            }).Start();
        }

        /// <summary>
        /// Sets the mode from the settings, registers the device file names and creates the working
        /// directory. It then creates the firmware updater and USB controller, hooks their events
        /// and handles the command line. localStart only decides whether the last firmware file is
        /// restored here in manual mode.
        /// </summary>
        private void initMainWindow(bool localStart)
        {
            Daldemex.SoltaRia.Utils.Logging.Info(GetTitleText());
            RegisterDevices();

            // Internet mode enables the update button at once because the file comes from the
            // download; manual mode keeps it disabled until ActivateUpdate finds a connected
            // device and a matching file.
            if (mt1_updater.Properties.Settings.Default.DownloadFirmwareFromInternet)
            {
                IsInternetDownloadChecked = true;
                IsUpdateEnabled = true;
                IsFileDialogEnabled = false;
            }
            else
            {
                IsManualFirmwareChecked = true;
                IsUpdateEnabled = false;
                IsFileDialogEnabled = true;

                if (localStart)
                {
                    FirmwareFile = mt1_updater.Properties.Settings.Default.LastFirmwareFile;
                }
            }
            CreateWorkingDirectory();
            SetTitleText();
            // Starts with the device from DeviceFactory.Create() and the no-device text; the USB
            // connected event later replaces both.
            UpdateCurrentDevice(DeviceFactory.Create());
            DeviceVersion = mt1_updater.Properties.Resources.no_device_found;
            
            // _updateController and _fwUpdater are created before _controller.Start(), since a
            // connect event calls Connect, which uses both of them.
            _updateController = new MT1FWUpdateController();
            _fwUpdater = new MT1FirmwareUpdater(_updateController);
            _fwUpdater.FirmwareUpdateFinishedEvent += _fwUpdater_FirmwareUpdateFinishedEvent;
            _fwUpdater.FirmwareUpdateProgressChangedEvent += _fwUpdater_FirmwareUpdateProgressChangedEvent;
            _fwUpdater.FirmwareUpdateStateChangedEvent += _fwUpdater_FirmwareUpdateStateChangedEvent;
            _fwUpdater.FirmwareUpdateCancelledEvent += _fwUpdater_FirmwareUpdateCancelledEvent;

            _controller = new USBDeviceController();
            _controller.USBConnectedEvent += _controller_USBDeviceConnectedEvent;
            _controller.USBDisconnectedEvent += _controller_USBDeviceDisconnectedEvent;
            _controller.Start();

            // args[0] is the executable path, so a length of 2 means exactly one argument. A path
            // containing ".hex" is used directly, one containing ".zip" is extracted first, and
            // anything else shows an error and closes the window.
            string[] args = Environment.GetCommandLineArgs();

            if (args.Length == 2)
            {
                if (args[1].Contains(".hex"))
                {
                    Daldemex.SoltaRia.Utils.Logging.Info($"Started with command line args: firmwareFile={args[1]}");
                    FirmwareFile = args[1];
                    ActualizeFirmwareVersion();
                    TryToStartAutoUpdate(args[1], false, false);
                }
                else if (args[1].Contains(".zip"))
                {
                    Daldemex.SoltaRia.Utils.Logging.Info($"Started with command line args: firmwareFile={args[1]}");

                    if (ExtractZipFile(args[1]))
                    {
                        FirmwareFile = _file;
                        ActualizeFirmwareVersion();
                        TryToStartAutoUpdate(FirmwareFile, false, false);
                    }
                    else
                    {
                        MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_wrong_arguments);
                    }
                }
                else
                {
                    Daldemex.SoltaRia.Utils.Logging.Info($"Started with WRONG command line args: firmwareFile={args[1]}");
                    MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_wrong_arguments);
                    DialogResult = false;
                    Dispatcher.BeginInvoke((Action)(() => Close()));
                }
            }
            else
            {
                // Without an argument only the versions are compared and the info text is set; no
                // update starts.
                ActualizeFirmwareVersion();
                ActualizeFirmwareInfoWithoutUpdateStart();
            }
        }

        /// <summary>
        /// Registers with DeviceFactory, for each device type, a download URL plus archive and hex
        /// file names; the UNKNOWN type gets empty strings.
        /// </summary>
        private void RegisterDevices()
        {
            DeviceFactory.AddFirmwareInfo(new List<Tuple<DeviceType, FirmwareDevice.FirmwareInfo>>
            {
                new Tuple<DeviceType, FirmwareDevice.FirmwareInfo>(DeviceType.MT1, new FirmwareDevice.FirmwareInfo
                {
                    URL = "https://downloads.example/firmware/application_mt1.zip",
                    FileNameZip = "application_mt1.zip",
                    FileNameHex = "application_mt1.hex"
                }),
                new Tuple<DeviceType, FirmwareDevice.FirmwareInfo>(DeviceType.TED2, new FirmwareDevice.FirmwareInfo
                {
                    URL = "https://downloads.example/firmware/application_ted2.zip",
                    FileNameZip = "application_ted2.zip",
                    FileNameHex = "application_ted2.hex"
                }),
                new Tuple<DeviceType, FirmwareDevice.FirmwareInfo>(DeviceType.UNKNOWN, new FirmwareDevice.FirmwareInfo
                {
                    URL = String.Empty,
                    FileNameZip = String.Empty,
                    FileNameHex = String.Empty
                })
            });
        }

        /// <summary>
        /// Raises PropertyChanged for Device by hand, because the auto-property setter does not
        /// notify.
        /// </summary>
        private void UpdateCurrentDevice(FirmwareDevice firmwareUpdateDevice)
        {
            Device = firmwareUpdateDevice;
            OnPropertyChanged("Device");
        }

        /// <summary>
        /// After a cancelled update, ActivateUpdate decides again whether the update button may be
        /// enabled.
        /// </summary>
        private void _fwUpdater_FirmwareUpdateCancelledEvent(object sender, FirmwareUpdateCancelledArgs args)
        {
            ActivateUpdate();
        }
        /// <summary>
        /// Queued on the dispatcher because the solo constructor calls this from a worker thread.
        /// The service gets the product id from the settings, a 24 hour automatic check interval
        /// and the running assembly version. Failures are only logged.
        /// </summary>
        private void CheckSoftwareUpdate()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {

                    SoftwareUpdateServiceSettings settings = new SoftwareUpdateServiceSettings(mt1_updater.Properties.Settings.Default.ProductId)
                    {
                        AutomaticallyCheckForUpdates = new TimeSpan(hours: 24, minutes: 0, seconds: 0)
                    };

                    SoftwareUpdateService service = new SoftwareUpdateService(settings);
                    service.CurrentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    service.AutomaticallyCheckForUpdatesAndShowDialog();
                }
                catch (Exception exception)
                {
                    Daldemex.SoltaRia.Utils.Logging.Error("Start update logic failed - " + exception);
                }
            }));
        }
        /// <summary>
        /// Shows an error and queues Close when more than one process with the updater name exists,
        /// which includes the current one.
        /// </summary>
        private void CheckProcesses()
        {
            var processes = Process.GetProcessesByName(PROCESS_NAME_UPDATER);
            if (processes.Length > 1)
            {
                Daldemex.SoltaRia.Utils.Logging.Warn("It's alreay an soltaria updater process running --> with this");
                MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_instance_already_running);
                // Closed once the window is shown: a window closed in its constructor cannot be shown.
                Dispatcher.BeginInvoke((Action)(() => Close()));
            }
        }

        /// <summary>
        /// Starts an update only when a device is connected. With version checking requested by the
        /// caller or by the settings, CheckVersion decides: differing versions start the update,
        /// and equal versions report NO_UPDATE_NECESSARY and may close the window. The other
        /// results only set the info text. Without a device, FAILED is reported and the window may
        /// close.
        /// </summary>
        private void TryToStartAutoUpdate(string firmwareFile, bool checkFirmwareVersion, bool closeUpdaterIfNoUpdateNecessary)
        {
            // Waits 400 ms before reading _isDeviceConnected, which only the USB connected event
            // sets.
            System.Threading.Thread.Sleep(400);

            if (_isDeviceConnected)
            {
                if (checkFirmwareVersion || mt1_updater.Properties.Settings.Default.CheckFirmwareVersion)
                {

                    switch (CheckVersion())
                    {
                        case CheckVersionResult.VERSION_RESULT_DEVICE_LOWER:
                            StartUpdate(firmwareFile);
                            break;
                        case CheckVersionResult.VERSION_RESULT_UPTODATE:
                            Daldemex.SoltaRia.Utils.Logging.Info($"Firmware is up-to-date. No update necessary. FirmwareVersion={FirmwareVersion} DeviceVersion={DeviceVersion}");
                            UpdateInfo = mt1_updater.Properties.Resources.info_no_update_necessary;

                            // The USB events are detached and the controller stopped before
                            // reporting; OnClosing reports only when it stops the controller
                            // itself.
                            if (_consumer != null)
                            {
                                _controller.USBConnectedEvent -= _controller_USBDeviceConnectedEvent;
                                _controller.USBDisconnectedEvent -= _controller_USBDeviceDisconnectedEvent;
                                _controller.Stop();
                                _consumer?.ConsumeUpdateStatus(new UpdateResult(FirmwareVersion, DeviceVersion, UpdateStatus.NO_UPDATE_NECESSARY));
                            }

                            if (closeUpdaterIfNoUpdateNecessary)
                            {
                                Dispatcher.BeginInvoke((Action)(() => Close()));
                            }
                            break;
                        case CheckVersionResult.VERSION_RESULT_NO_VERSION_LOADED:
                            Daldemex.SoltaRia.Utils.Logging.Warn($"Firmware version couldn't be loaded. FirmwareVersion={FirmwareVersion} DeviceVersion={DeviceVersion}");
                            UpdateInfo = mt1_updater.Properties.Resources.info_no_update_necessary;
                            break;

                        case CheckVersionResult.VERSION_RESULT_NO_DEVICE_CONNECTED:
                            Daldemex.SoltaRia.Utils.Logging.Warn("No device connected when trying to start update");
                            UpdateInfo = mt1_updater.Properties.Resources.msg_box_error_no_device_connected;
                            break;
                    }
                }
                else
                {
                    // Without the version check the update starts even if the versions are equal;
                    // StartUpdate still checks the version when the settings ask for it.
                    StartUpdate(firmwareFile);
                }
            }
            else
            {
                Daldemex.SoltaRia.Utils.Logging.Warn("No device connected when start auto update");
                MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_no_device_connected);
                if (_consumer != null)
                {
                    _controller.USBConnectedEvent -= _controller_USBDeviceConnectedEvent;
                    _controller.USBDisconnectedEvent -= _controller_USBDeviceDisconnectedEvent;
                    _controller.Stop();
                    _consumer?.ConsumeUpdateStatus(new UpdateResult(FirmwareVersion, DeviceVersion, UpdateStatus.FAILED));
                }

                if (closeUpdaterIfNoUpdateNecessary)
                {
                    Dispatcher.BeginInvoke((Action)(() => Close()));
                }
            }
        }

        private void SetTitleText()
        {
            TitleText = GetTitleText();
        }

        private string GetTitleText()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return $"Firmware updater V{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        /// <summary>
        /// Acts only if a device was connected, so repeated disconnect events are ignored. It
        /// resets the device, disables the update, re-enables the file dialog and cancels any
        /// running update.
        /// </summary>
        private void _controller_USBDeviceDisconnectedEvent(object sender, USBDisconnectedArgs args)
        {
            Daldemex.SoltaRia.Utils.Logging.Info("Device disconnected event");

            if (_isDeviceConnected)
            {
                UpdateCurrentDevice(DeviceFactory.Create());
                IsUpdateEnabled = false;
                IsFileDialogEnabled = true;
                _isDeviceConnected = false;
                _fwUpdater.CancelAsync();
                DeviceVersion = mt1_updater.Properties.Resources.no_device_found;
                UpdateInfo = String.Empty;
            }
        }

        /// <summary>
        /// Accepts only the first device with a COM port while none is connected. If the current
        /// file name matches neither the device's hex name nor its archive name, the file is
        /// cleared so that a file for another device type is not kept. The device is then stored,
        /// the button state refreshed and the device version read by Connect.
        /// </summary>
        private void _controller_USBDeviceConnectedEvent(object sender, USBConnectedArgs args)
        {
            if (_isDeviceConnected == false
                && args.Device.COMPort != string.Empty)
            {
                if (FirmwareFile != null
                    && args.Device != null
                    && args.Device.Type != DeviceType.UNKNOWN)
                {
                    // Takes the part after the last backslash; without one, LastIndexOf returns -1
                    // and the whole string is used. For example, "C:\fw\application_mt1.hex" gives
                    // "application_mt1.hex".
                    var file = FirmwareFile.Substring((FirmwareFile.LastIndexOf(@"\")) + 1);
                    var fileName = args.Device.GetFileName();
                    var archiveName = args.Device.GetArchiveName();

                    if (fileName != file && archiveName != file)
                    {
                        ResetFirmwareFile();
                    }
                }

                UpdateCurrentDevice(args.Device);
                _isDeviceConnected = true;
                // ActivateUpdate runs after _isDeviceConnected is set, because it requires a
                // connected device.
                ActivateUpdate();

                try
                {
                    Connect();
                }
                catch (Exception e)
                {
                    // On failure the device is marked disconnected and the button disabled before
                    // the exception is rethrown to the caller of the event.
                    Daldemex.SoltaRia.Utils.Logging.Warn("connected event failed. Device disconnected?");
                    _isDeviceConnected = false;
                    IsUpdateEnabled = false;
                    throw e;
                }

                Daldemex.SoltaRia.Utils.Logging.Info($"Device connected at com port={args.Device.COMPort}");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name; without subscribers nothing happens.
        /// </summary>
        private void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Lets the user pick a .hex or .zip file. The checks, extraction and update start run on a
        /// new thread, so the 400 ms wait in TryToStartAutoUpdate and the version reads happen off
        /// the UI thread.
        /// </summary>
        private void Button_ClickSelectFirmware(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Multiselect = false;
            fileDialog.Filter = "Firmware files (*.hex;*.zip)|*.hex;*.zip";

            bool? result = fileDialog.ShowDialog();

            if (result == true)
            {
                // The branch depends on whether the path contains ".hex" anywhere, which is
                // checked before ".zip".
                if (fileDialog.FileName.Contains(".hex"))
                {
                    new System.Threading.Thread(() =>
                 {
                     try
                     {
                         IsUpdateEnabled = false;
                         var file = fileDialog.FileName;
                         Daldemex.SoltaRia.Utils.Logging.Info($"Selected firmwareFile={file}");

                         // For a known device type the file name must equal the device's hex name;
                         // with an UNKNOWN device type the name is not checked here.
                         if (Device.Type != DeviceType.UNKNOWN
                             && !IsValidFileName(file, Device))
                         {
                             ResetFirmwareFile();

                             MessageBox.Show(string.Format(mt1_updater.Properties.Resources.msg_box_error_invalid_firmware_detail, Device.Type));
                             return;
                         }

                         // The chosen path is stored in the settings before its version is read.
                         SaveFirmwareFile(file);
                         ActualizeFirmwareVersion();
                         TryToStartAutoUpdate(FirmwareFile, false, false);
                     }
                     catch (Exception exc)
                     {
                         Daldemex.SoltaRia.Utils.Logging.Error(exc, "");
                     }
                 }).Start();
                }
                else if (fileDialog.FileName.Contains(".zip"))
                {
                    new System.Threading.Thread(() =>
                {
                    try
                    {
                        IsUpdateEnabled = false;
                        var file = fileDialog.FileName;
                        Daldemex.SoltaRia.Utils.Logging.Info($"Selected firmwareFile={file}");

                        if (Device.Type != DeviceType.UNKNOWN
                            && !IsValidArchiveName(file, Device))
                        {
                            ResetFirmwareFile();

                            MessageBox.Show(string.Format(mt1_updater.Properties.Resources.msg_box_error_invalid_firmware_detail, Device.Type));
                            return;
                        }

                        // SaveFirmwareFile stores the zip path in the settings; FirmwareFile is
                        // then replaced by the extracted hex path, so the settings keep the
                        // archive while the window uses the hex file.
                        if (ExtractZipFile(file))
                        {
                            SaveFirmwareFile(file);
                            FirmwareFile = _file;
                            ActualizeFirmwareVersion();
                            TryToStartAutoUpdate(FirmwareFile, false, false);
                        }
                        else
                        {
                            MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_wrong_zip_file);
                        }
                    }
                    catch (Exception exc)
                    {
                        Daldemex.SoltaRia.Utils.Logging.Error(exc, "");
                    }
                }).Start();
                }
            }
        }
        
        /// <summary>
        /// Returns false when the path has no backslash or ends with one; otherwise index is the
        /// start of the file name. For example, "C:\fw\a.zip" gives index 6. Paths with only
        /// forward slashes are rejected.
        /// </summary>
        private bool IsValidFilepath(string file, out int index)
        {
            index = -1;

            if (!file.Contains(@"\"))
            {
                return false;
            }

            index = file.LastIndexOf(@"\") + 1;

            if (index >= file.Length)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Compares the file name part of the path with the archive name of the current Device
        /// property.
        /// </summary>
        private bool IsValidArchiveName(string file, FirmwareDevice device)
        {
            var index = 0;

            if (!IsValidFilepath(file, out index))
            {
                return false;
            }

            return (file.Substring(index) == Device.GetArchiveName());
        }

        /// <summary>
        /// Compares the file name part with the device's hex name using case-sensitive string
        /// equality, so "APPLICATION_MT1.HEX" does not match "application_mt1.hex".
        /// </summary>
        private bool IsValidFileName(string file, FirmwareDevice device)
        {
            var index = 0;

            if (!IsValidFilepath(file, out index))
            {
                return false;
            }

            return (file.Substring(index) == device.GetFileName());
        }

        /// <summary>
        /// Clears the file, its version and the stored setting; the setting is not saved here, so
        /// the cleared value persists only if a later Save runs.
        /// </summary>
        private void ResetFirmwareFile()
        {
            FirmwareFile = string.Empty;
            FirmwareVersion = string.Empty;
            mt1_updater.Properties.Settings.Default.LastFirmwareFile = string.Empty;
        }
        /// <summary>
        /// Stores the path in the window and writes it to the user settings at once.
        /// </summary>
        private void SaveFirmwareFile(string file)
        {
            FirmwareFile = file;
            mt1_updater.Properties.Settings.Default.LastFirmwareFile = FirmwareFile;
            mt1_updater.Properties.Settings.Default.Save();
        }

        private void FirmwareFile_ClickCopy(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(FirmwareFile))
            {
                Clipboard.SetText(FirmwareFile);
            }
        }


        /// <summary>
        /// Manual mode: a stored zip path is extracted again into a fresh working directory before
        /// the update. Internet mode: old working directories are removed and a new one is created.
        /// The device's archive is then downloaded and extracted, and the update starts through
        /// TryToStartAutoUpdate.
        /// </summary>
        private void Button_ClickStartUpdate(object sender, RoutedEventArgs e)
        {
            if (IsManualFirmwareChecked)
            {
                // FirmwareFile may be empty after ResetFirmwareFile; an empty path passes this
                // null check and is then rejected by the name check in StartUpdate, because it has
                // no backslash.
                if (FirmwareFile != null)
                {
                    if (FirmwareFile.EndsWith(".zip"))
                    {
                        CreateWorkingDirectory();

                        if (ExtractZipFile(FirmwareFile))
                        {
                            FirmwareFile = _file;
                            ActualizeFirmwareVersion();
                        }
                        else
                        {
                            MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_wrong_zip_file);
                            return;
                        }
                    }
                    StartUpdate(FirmwareFile);
                }
                else
                {
                    MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_invalid_firmware);
                }
            }
            else
            {
                DeleteWorkingDirectory();
                _workingDir = CreateWorkingDirectory();
                // _file holds the URL for a moment; DownloadZipFirmwareFile reads it and replaces
                // it with the local archive path, which ExtractZipFile then opens.
                _file = Device.GetDownloadUrl();

                if (DownloadZipFirmwareFile())
                {
                    if (ExtractZipFile(_file))
                    {
                        FirmwareFile = _file;
                        ActualizeFirmwareVersion();
                        TryToStartAutoUpdate(FirmwareFile, false, false);
                    }
                    else
                    {
                        MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_zip_extract_failed);
                    }
                }
                else
                {
                    MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_zip_download_failed);
                }
            }
        }
        /// <summary>
        /// Rejects files whose name matches neither the device's archive name nor its hex name.
        /// With version checking in the settings, only differing versions go on. The updater is
        /// then started asynchronously and the file dialog stays disabled until the finished event
        /// enables it.
        /// </summary>
        private void StartUpdate(string firmwareFile)
        {
            if (!IsValidArchiveName(firmwareFile, Device)
                && !IsValidFileName(firmwareFile, Device))
            {
                ResetFirmwareFile();

                MessageBox.Show(string.Format(mt1_updater.Properties.Resources.msg_box_error_invalid_firmware_detail, Device.Type));
                return;
            }

            if (mt1_updater.Properties.Settings.Default.CheckFirmwareVersion)
            {
                var result = CheckVersion();

                switch (result)
                {
                    case CheckVersionResult.VERSION_RESULT_UPTODATE:
                        Daldemex.SoltaRia.Utils.Logging.Info($"Firmware is up-to-date. No update necessary. FirmwareVersion={FirmwareVersion} DeviceVersion={DeviceVersion}");
                        UpdateInfo = mt1_updater.Properties.Resources.info_no_update_necessary;
                        return;

                    case CheckVersionResult.VERSION_RESULT_NO_VERSION_LOADED:
                        Daldemex.SoltaRia.Utils.Logging.Warn($"Firmware version couldn't be loaded. FirmwareVersion={FirmwareVersion} DeviceVersion={DeviceVersion}");
                        UpdateInfo = mt1_updater.Properties.Resources.info_no_update_necessary;
                        return;

                    case CheckVersionResult.VERSION_RESULT_NO_DEVICE_CONNECTED:
                        Daldemex.SoltaRia.Utils.Logging.Warn("No device connected when trying to start update");
                        UpdateInfo = mt1_updater.Properties.Resources.msg_box_error_no_device_connected;
                        return;
                }
            }

            FirmwareFile = firmwareFile;

            try
            {
                IsUpdateEnabled = false;
                // The button is disabled before the start. An invalid firmware file shows an error
                // and queues Close; any other error is only logged.
                _fwUpdater.StartUpdateAsync(FirmwareFile, 5);
                IsFileDialogEnabled = false;
            }
            catch (FirmwareUpdater.InvalidFirmwareFile)
            {
                MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_invalid_firmware);
                Daldemex.SoltaRia.Utils.Logging.Warn("Invalid firmware file");
                Dispatcher.BeginInvoke((Action)(() => Close()));
            }
            catch (Exception exc)
            {
                Daldemex.SoltaRia.Utils.Logging.Error("Error on start update. ex=" + exc);
            }
        }

        /// <summary>
        /// Shows the state text from the updater as the info text and logs it.
        /// </summary>
        private void _fwUpdater_FirmwareUpdateStateChangedEvent(object sender, FirmwareUpdateStateChangedArgs args)
        {
            UpdateInfo = args.State;
            Daldemex.SoltaRia.Utils.Logging.Info($"Firmware update state changed. Info={UpdateInfo}");
        }

        /// <summary>
        /// Forwards the updater's progress value to the bound progress bar and logs it.
        /// </summary>
        private void _fwUpdater_FirmwareUpdateProgressChangedEvent(object sender, FirmwareUpdateProgressChangedArgs args)
        {
            Progress = args.Progress;
            Daldemex.SoltaRia.Utils.Logging.Info($"Firmware update progress changed. Progress={Progress}");
        }
        /// <summary>
        /// After an update, polls every 10 ms on a background thread. DEVICE_RESTARTED, which ends
        /// the loop without a message, needs a disconnect followed by a reconnect. If no disconnect
        /// is seen before the deadline, the user is asked to restart the device. Once a disconnect
        /// is seen, the deadline no longer applies and the thread waits for the reconnect.
        /// </summary>
        private void StartWatchdogForDeviceRestart()
        {
            var actualState = UpdateFinishConnectionState.DEVICE_NOT_RESTARTED;
            // Deadline in ticks: 10000 ms times 10000 ticks per millisecond adds 100,000,000
            // ticks, which is 10 seconds from now.
            var timeoutTicks = System.DateTime.Now.Ticks + (TIMEOUT_SHOW_RESTART_INFO * TimeSpan.TicksPerMillisecond);

            new System.Threading.Thread(() =>
            {
                // A background thread does not keep the process alive after the window closes.
                System.Threading.Thread.CurrentThread.IsBackground = true;
                try
                {
                    while (actualState != UpdateFinishConnectionState.DEVICE_RESTARTED)
                    {
                        if (!_isDeviceConnected)
                        {
                            actualState = UpdateFinishConnectionState.DEVICE_DISCONNECTED;
                        }
                        else if (actualState == UpdateFinishConnectionState.DEVICE_DISCONNECTED && _isDeviceConnected)
                        {
                            actualState = UpdateFinishConnectionState.DEVICE_RESTARTED;
                        }
                        else if (actualState == UpdateFinishConnectionState.DEVICE_NOT_RESTARTED)
                        {
                            if (timeoutTicks < DateTime.Now.Ticks)
                            {
                                actualState = UpdateFinishConnectionState.MSG_BOX_WAS_SHOWN;
                                MessageBox.Show(mt1_updater.Properties.Resources.msg_box_restart_device_text, mt1_updater.Properties.Resources.msg_box_restart_device_caption, MessageBoxButton.OK);
                                return;
                            }
                        }
                        System.Threading.Thread.Sleep(10);
                    }
                }
                catch (Exception exc)
                {
                    Daldemex.SoltaRia.Utils.Logging.Error("Error on controlling device restart " + exc);
                }
            }).Start();
        }
        /// <summary>
        /// Re-enables the controls, marks the update as done, shows a waiting text as the device
        /// version and starts the restart watchdog; Connect reads the real device version again
        /// when the device reconnects.
        /// </summary>
        private void _fwUpdater_FirmwareUpdateFinishedEvent(object sender, FirmwareUpdateFinishedArgs args)
        {
            ActivateUpdate();

            Progress = 0;
            UpdateInfo = mt1_updater.Properties.Resources.update_finished_info;
            IsFileDialogEnabled = true;
            _wasUpdatedSuccessfully = true;
            DeviceVersion = mt1_updater.Properties.Resources.wait_for_device_restart;

            Daldemex.SoltaRia.Utils.Logging.Info($"Firmware update finished");

            StartWatchdogForDeviceRestart();
        }

        /// <summary>
        /// Manual mode enables the update only with a connected device, an existing file and a file
        /// name that matches the device's hex or archive name; internet mode always enables it,
        /// since the file is downloaded on click.
        /// </summary>
        private void ActivateUpdate()
        {
            if (IsManualFirmwareChecked)
            {
                if (_isDeviceConnected 
                    && FirmwareFile != null 
                    && (IsValidFileName(FirmwareFile, Device) || IsValidArchiveName(FirmwareFile, Device))
                    && System.IO.File.Exists(FirmwareFile))
                {
                    IsUpdateEnabled = true;
                }
                else
                {
                    IsUpdateEnabled = false;
                }
            }
            else
            {
                IsUpdateEnabled = true;
            }
        }
        /// <summary>
        /// Opens the serial link on the device's COM port (115200 baud, 8 data bits, no parity, one
        /// stop bit, no RTS/CTS). It asks for the device version up to three times and sleeps 100
        /// ms after each empty answer; for example, two empty answers and then a version cost 200
        /// ms. An empty result shows the unknown-version text, otherwise the info text is
        /// refreshed.
        /// </summary>
        private void Connect()
        {
            _updateController.SetCommunicator(new SerialCommunicator(Device.COMPort,
                                                                     baudRate: 115200,
                                                                     parity: Parity.None,
                                                                     dataBits: 8,
                                                                     stopBits: StopBits.One,
                                                                     rtsCtsEnable: false,
                                                                     receiveBufferSize: 1024,
                                                                     sendDelayMs: 5));

            var version = string.Empty;

            // Get device version
            for (int i = 0; string.IsNullOrEmpty(version) && i < 3; i++)
            {
                version = _fwUpdater.GetDeviceFirmwareVersion();

                if (string.IsNullOrEmpty(version))
                {
                    System.Threading.Thread.Sleep(100);
                }
            }

            if (version == string.Empty)
            {
                DeviceVersion = mt1_updater.Properties.Resources.device_version_unkown;
            }
            else
            {
                DeviceVersion = version;
                ActualizeFirmwareInfoWithoutUpdateStart();
            }
        }
        /// <summary>
        /// Reads the version only if the firmware file exists; otherwise, or when the read throws,
        /// FirmwareVersion keeps its previous value and the error is logged.
        /// </summary>
        private void ActualizeFirmwareVersion()
        {
            try
            {
                if (File.Exists(FirmwareFile))
                {
                    FirmwareVersion = _fwUpdater.GetFirmwareVersion(FirmwareFile);
                    Daldemex.SoltaRia.Utils.Logging.Info($"File firmware file is {FirmwareVersion}");
                }
            }
            catch (Exception exc)
            {
                Daldemex.SoltaRia.Utils.Logging.Error("Error when get version from hex file. Exception: " + exc);
            }
        }

        /// <summary>
        /// Refuses to close during a running update. With a consumer, closing is also refused while
        /// both versions are known and differ, for example after an update until the reconnect
        /// replaces the waiting text. Returning before base.OnClosing means the Closing event
        /// handlers do not run for a refused close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_fwUpdater != null && _fwUpdater.IsUpdateRunning())
            {
                MessageBox.Show(mt1_updater.Properties.Resources.wait_till_update_finished);
                e.Cancel = true;
                return;
            }

            if (DeviceVersion == mt1_updater.Properties.Resources.device_version_unkown)
            {
                MessageBox.Show("Firmware-Version konnte nicht ausgelesen werden");
            }
            else if (_consumer != null 
                && !String.IsNullOrEmpty(DeviceVersion) 
                && !String.IsNullOrEmpty(FirmwareVersion) 
                && !DeviceVersion.Equals(FirmwareVersion))
            {
                MessageBox.Show("Bitte Gerät neustarten, um die installierte Version zu prüfen. Oder das Update war nicht erfolgreich, in diesem Fall bitte nochmals ausführen");
                e.Cancel = true;
                return;
            }

            var isControllerStopped = false;

            if (_controller != null && !_controller.IsStopped())
            {
                _controller.USBConnectedEvent -= _controller_USBDeviceConnectedEvent;
                _controller.USBDisconnectedEvent -= _controller_USBDeviceDisconnectedEvent;
                _controller.Stop();
                isControllerStopped = true;
            }
            base.OnClosing(e);

            if (isControllerStopped)
            {
                UpdateStatus status = UpdateStatus.SUCCESS;

                // FAILED when a version is missing or the device version is the unknown text;
                // otherwise SUCCESS.
                if (string.IsNullOrEmpty(FirmwareVersion)
                    || string.IsNullOrEmpty(DeviceVersion)
                    || DeviceVersion == mt1_updater.Properties.Resources.device_version_unkown)
                {
                    status = UpdateStatus.FAILED;
                }
                
                _consumer?.ConsumeUpdateStatus(new UpdateResult(FirmwareVersion, DeviceVersion, status));
            }
        }

        /// <summary>
        /// Extracts the whole archive into the working directory and points _file at its first .hex
        /// entry. Old .hex files are deleted first, because ExtractToDirectory throws when a target
        /// file already exists. _file uses the entry name only, so a .hex file inside a subfolder
        /// of the archive is not found and the call returns false.
        /// </summary>
        private bool ExtractZipFile(string file)
        {
            if (File.Exists(file))
            {
                try
                {
                    if (Directory.Exists(_workingDir))
                    {
                        RemoveHexFiles(_workingDir);
                    }

                    using var zip = ZipFile.OpenRead(file);
                    // FirstOrDefault takes the first .hex entry in archive order; further .hex
                    // entries are extracted but ignored.
                    var selectedFile = zip.Entries.Where(x => x.Name.EndsWith(".hex")).FirstOrDefault();

                    if (selectedFile == null)
                    {
                        return false;
                    }

                    ZipFile.ExtractToDirectory(file, _workingDir);
                    _file = _workingDir + selectedFile.Name;

                    if (File.Exists(_file))
                    {
                        Daldemex.SoltaRia.Utils.Logging.Info($"ZIP file extracted to {_file}");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception exc)
                {
                    Daldemex.SoltaRia.Utils.Logging.Error("Failed to extract the zip file. ex=" + exc);
                    return false;
                }
            }
            else
            {
                Daldemex.SoltaRia.Utils.Logging.Warn($"Extract zip file not possible because it doesn't exist:{file}");
                return false;
            }
        }

        /// <summary>
        /// Deletes only the top-level files that end in ".hex"; other extracted files stay.
        /// </summary>
        private void RemoveHexFiles(string dir)
        {
            var files = Directory.GetFiles(dir);
            var hexFile = files.Where(f => f.EndsWith(".hex"));

            foreach (var file in hexFile)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Blocking download of the device's archive: _file holds the URL on entry and the local
        /// archive path afterwards. The modal progress dialog runs while the download proceeds, and
        /// after it closes the loop waits until a handler ends DOWNLOAD_IN_PROGRESS. A call made
        /// while a download runs returns false. Only DOWNLOAD_FINISHED returns true.
        /// </summary>
        private bool DownloadZipFirmwareFile()
        {
            Daldemex.SoltaRia.Utils.Logging.Info($"Start file dowload");

            if (_downloadState == DownloadState.DOWNLOAD_IN_PROGRESS)
            {
                Daldemex.SoltaRia.Utils.Logging.Warn($"Download not started because of _downloadState={_downloadState}");
                return false;
            }

            _webClient = new WebClient();
            _webClient.DownloadProgressChanged += Client_DownloadProgressChanged;
            _webClient.DownloadFileCompleted += Client_DownloadFileCompleted;

            var url = _file;
            _file = _workingDir + Device.GetArchiveName();

            if (File.Exists(_file))
            {
                File.Delete(_file);
            }

            _downloadProgress = new DownloadProgress(_file);
            
            try
            {
                // Sets TLS 1.2 for every request of the process before the download starts.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


                // The state is set before the call, so a start failure in the catch below can
                // overwrite it with DOWNLOAD_ERROR and the wait loop ends at once.
                _downloadState = DownloadState.DOWNLOAD_IN_PROGRESS;
                _webClient.DownloadFileAsync(new Uri(url), _file);
                OpenDownloadProgess();
            }
            catch (Exception)
            {
                _downloadState = DownloadState.DOWNLOAD_ERROR;
                CloseDownloadProgress();
                MessageBox.Show(mt1_updater.Properties.Resources.download_start_with_wrong_url);
            }
            // Polls every 100 ms until the completion, cancel or watchdog path changes the state.
            while (_downloadState == DownloadState.DOWNLOAD_IN_PROGRESS)
            {
                System.Threading.Thread.Sleep(100);
            }

            Daldemex.SoltaRia.Utils.Logging.Info($"Download done. Result _downloadState={_downloadState}");
            return _downloadState == DownloadState.DOWNLOAD_FINISHED;
        }

        /// <summary>
        /// Stops the watchdog. Without cancellation, an error sets DOWNLOAD_ERROR, while success
        /// leaves IN_PROGRESS for the last step to turn into DOWNLOAD_FINISHED; both close the
        /// dialog. A cancellation while _resetWatchdog is true did not come from a timeout, because
        /// the watchdog cancels only while the flag is false; that case shows an error, closes the
        /// window and marks the download cancelled.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _bwDownloadWatchdog?.CancelAsync();

            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    Daldemex.SoltaRia.Utils.Logging.Warn("Could not download firmware: " + Device.GetDownloadUrl());
                    _downloadState = DownloadState.DOWNLOAD_ERROR;
                }
                else
                {
                    Daldemex.SoltaRia.Utils.Logging.Info("Download complete.");
                }
                CloseDownloadProgress();
            }
            else if (_resetWatchdog)
            {
                Daldemex.SoltaRia.Utils.Logging.Warn($"Download failed. Problem wasn't the watchdog");
                MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_download_failed_text, mt1_updater.Properties.Resources.msg_box_error_download_failed_title, MessageBoxButton.OK);
                Close();
                _downloadState = DownloadState.DOWNLOAD_CANCELLED;
            }

            if (_downloadState == DownloadState.DOWNLOAD_IN_PROGRESS)
            {
                _downloadState = DownloadState.DOWNLOAD_FINISHED;
            }
        }
        /// <summary>
        /// Each progress event re-arms the watchdog and forwards the percentage to the dialog.
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            _resetWatchdog = true;
            _downloadProgress?.UpdateProgress(e.ProgressPercentage);
        }
        /// <summary>
        /// Stops the watchdog, detaches the cancel handler and closes the dialog, which ends the
        /// modal ShowDialog in OpenDownloadProgess.
        /// </summary>
        private void CloseDownloadProgress()
        {
            _bwDownloadWatchdog?.CancelAsync();
            _downloadProgress.DownloadCanceledEvent -= DownloadProgress_DownloadCanceledEvent;
            _downloadProgress.Close();
        }

        /// <summary>
        /// The watchdog starts before the dialog, because ShowDialog blocks until a handler closes
        /// it.
        /// </summary>
        private void OpenDownloadProgess()
        {
            _bwDownloadWatchdog = new BackgroundWorker();
            _bwDownloadWatchdog.WorkerSupportsCancellation = true;
            _bwDownloadWatchdog.DoWork += DoWorkDownloadWatchdog;
            _bwDownloadWatchdog.RunWorkerAsync();

            _downloadProgress.DownloadCanceledEvent += DownloadProgress_DownloadCanceledEvent;
            _downloadProgress.ShowDialog();
        }
        /// <summary>
        /// Runs on a worker thread: it arms the flag, then checks and clears it at once and again
        /// after every DOWNLOAD_WATCHDOG_INTERVALL. For example, progress at 3 s lets the check at
        /// 10 s pass; with no progress between 10 s and 20 s, the check at 20 s cancels the
        /// download. The dialog is closed through the dispatcher because it belongs to the UI
        /// thread.
        /// </summary>
        private void DoWorkDownloadWatchdog(object sender, DoWorkEventArgs e)
        {
            _resetWatchdog = true;
            while (!_bwDownloadWatchdog.CancellationPending)
            {
                if (!_resetWatchdog)
                {
                    _webClient.CancelAsync();
                    Daldemex.SoltaRia.Utils.Logging.Warn($"File download failed caused by watchdog timeout");
                    MessageBox.Show(mt1_updater.Properties.Resources.msg_box_error_download_timeout_text, mt1_updater.Properties.Resources.msg_box_error_dowload_timeout_title, MessageBoxButton.OK);
                    _downloadState = DownloadState.DOWNLOAD_CANCELLED;
                    System.Threading.Tasks.Task.Run(() => { Dispatcher.Invoke(new Action(() => { CloseDownloadProgress(); })); });
                }
                _resetWatchdog = false;
                System.Threading.Thread.Sleep(DOWNLOAD_WATCHDOG_INTERVALL);
            }
        }

        /// <summary>
        /// User cancel from the progress dialog: stops the watchdog and the download and marks
        /// DOWNLOAD_CANCELLED, which ends the wait loop.
        /// </summary>
        private void DownloadProgress_DownloadCanceledEvent(object sender, DownloadCanceledArgs args)
        {
            _bwDownloadWatchdog?.CancelAsync();
            _webClient?.CancelAsync();
            _downloadState = DownloadState.DOWNLOAD_CANCELLED;
        }
        
        /// <summary>
        /// Builds the temp path plus the base name plus the process id; for example, process id
        /// 4711 appends "4711". An existing folder of that name is deleted with its content and
        /// recreated empty.
        /// </summary>
        private string CreateWorkingDirectory()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(GetBaseWorkingDirName());
            sb.Append(Process.GetCurrentProcess().Id);

            string name = sb.ToString();

            if (Directory.Exists(name))
            {
                Daldemex.SoltaRia.Utils.Logging.Info($"Delete existing directory={name}");
                Directory.Delete(name, true);
            }
            Directory.CreateDirectory(name);
            
            _workingDir = name + (@"\");
            Daldemex.SoltaRia.Utils.Logging.Info($"Working directory created {_workingDir}");

            return _workingDir;
        }

        private string GetBaseWorkingDirName()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Path.GetTempPath());
            sb.Append(BASE_WORKING_DIR_NAME);

            return sb.ToString();
        }

        /// <summary>
        /// If this is the only updater process, every temp folder matching the base name is
        /// removed, including those left by earlier runs; while other instances run, only this
        /// process's folder is deleted.
        /// </summary>
        private void DeleteWorkingDirectory()
        {
            var processes = Process.GetProcessesByName(PROCESS_NAME_UPDATER);
            if (processes.Length == 1)
            {
                var validWorkingDir = Directory.GetDirectories(Path.GetTempPath(), "daldemex_soltaria_updater_pid*");
                foreach (var d in validWorkingDir)
                {
                    Daldemex.SoltaRia.Utils.Logging.Info($"Delete old found directories. Dir={d}");
                    Directory.Delete(d, true);
                }
            }
            else
            {
                if (Directory.Exists(_workingDir))
                {
                    Directory.Delete(_workingDir, true);
                    Daldemex.SoltaRia.Utils.Logging.Info($"Working directory deleted. Dir={_workingDir}");
                }
            }
        }

        /// <summary>
        /// Removes the working directory when the window closes.
        /// </summary>
        private void FWUpdate_Closing(object sender, CancelEventArgs e)
        {
            DeleteWorkingDirectory();
        }

        /// <summary>
        /// Manual-file mode selected: refreshes the button state, persists the mode and enables the
        /// file dialog.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ActivateUpdate();
            mt1_updater.Properties.Settings.Default.DownloadFirmwareFromInternet = false;
            mt1_updater.Properties.Settings.Default.Save();
            IsFileDialogEnabled = true;
        }

        /// <summary>
        /// Download mode selected: enables the update, since the file is fetched on click, and
        /// persists the mode.
        /// </summary>
        private void RadioButton_Checked_1(object sender, RoutedEventArgs e)
        {
            IsUpdateEnabled = true;
            mt1_updater.Properties.Settings.Default.DownloadFirmwareFromInternet = true;
            mt1_updater.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Compares the versions as text. The no-device text means no device is connected, and a
        /// device version without both "V" and "." counts as not loaded. Any other difference
        /// returns VERSION_RESULT_DEVICE_LOWER; device "V1.3" with file "V1.2" gives it too, and
        /// only identical strings are up to date.
        /// </summary>
        private CheckVersionResult CheckVersion()
        {
            if (DeviceVersion.Equals(mt1_updater.Properties.Resources.no_device_found))
            {
                return CheckVersionResult.VERSION_RESULT_NO_DEVICE_CONNECTED;
            }
            else if (String.IsNullOrEmpty(DeviceVersion)
                || !DeviceVersion.Contains("V")
                || !DeviceVersion.Contains("."))
            {
                return CheckVersionResult.VERSION_RESULT_NO_VERSION_LOADED;
            }
            else if (!DeviceVersion.Equals(FirmwareVersion))
            {
                return CheckVersionResult.VERSION_RESULT_DEVICE_LOWER;
            }

            return CheckVersionResult.VERSION_RESULT_UPTODATE;
        }

        /// <summary>
        /// Sets the info text and the button state from CheckVersion without starting an update;
        /// equal versions disable the button only when version checking is on in the settings.
        /// </summary>
        private void ActualizeFirmwareInfoWithoutUpdateStart()
        {
            switch (CheckVersion())
            {
                case CheckVersionResult.VERSION_RESULT_DEVICE_LOWER:
                    Daldemex.SoltaRia.Utils.Logging.Info($"FW version different. User can start update by clicking button");
                    UpdateInfo = mt1_updater.Properties.Resources.button_start_update;
                    break;

                case CheckVersionResult.VERSION_RESULT_UPTODATE:
                    Daldemex.SoltaRia.Utils.Logging.Info($"Firmware is up-to-date. No update necessary. FirmwareVersion={FirmwareVersion} DeviceVersion={DeviceVersion}");
                    UpdateInfo = mt1_updater.Properties.Resources.info_no_update_necessary;
                    if (mt1_updater.Properties.Settings.Default.CheckFirmwareVersion)
                    {
                        IsUpdateEnabled = false;
                    }
                    break;

                case CheckVersionResult.VERSION_RESULT_NO_VERSION_LOADED:
                    Daldemex.SoltaRia.Utils.Logging.Warn($"Firmware version couldn't be loaded. FirmwareVersion={FirmwareVersion} DeviceVersion={DeviceVersion}");
                    UpdateInfo = mt1_updater.Properties.Resources.msg_box_error_no_valid_version;
                    IsUpdateEnabled = false;
                    break;

                case CheckVersionResult.VERSION_RESULT_NO_DEVICE_CONNECTED:
                    Daldemex.SoltaRia.Utils.Logging.Warn("No device connected when trying to start update");
                    UpdateInfo = mt1_updater.Properties.Resources.msg_box_error_no_device_connected;
                    IsUpdateEnabled = false;
                    break;
            }
        }
    }
}
