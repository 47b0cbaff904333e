/*
 * Polls the registry on a background thread and raises events when a supported device appears or
 * disappears. The loop switches between two modes on the shared _device. While it is disconnected,
 * DeviceFactory.ScanForDevice replaces it every 400 ms until a device is found and
 * USBConnectedEvent fires. While it is connected, its state is rechecked every 100 ms, and
 * USBDisconnectedEvent fires once the check fails. Stop clears the thread, so Start can run again
 * afterwards.
 */
using Daldemex.SoltaRia.Utils;
using System;
using System.Threading;

namespace mt1_library
{
    public class USBDeviceController
    {
        public event USBConnectedHandler USBConnectedEvent;
        public event USBDisconnectedHandler USBDisconnectedEvent;

        private Thread _deviceMonitorerThread;
        private bool _isRunning;
        
        private FirmwareDevice _device;
        
        /// <summary>
        /// Begins with an UNKNOWN, disconnected device, so the first pass of the loop goes straight
        /// to scanning.
        /// </summary>
        public USBDeviceController()
        {
            _device = DeviceFactory.Create();
        }
                
        private void runDeviceMonitorer()
        {            
            Logging.Info("USBDeviceController start monitoring for devices");
            while (_isRunning)
            {
                try
                {
                    if (_device.ConnectionState == FirmwareDevice.State.COM_CONNECTED)
                    {
                        // RescanCOMConnectionState has already set the state to disconnected here,
                        // so the next pass falls into the scanning branch without a pause.
                        if (_device.RescanCOMConnectionState() != FirmwareDevice.State.COM_CONNECTED)
                        {
                            Logging.Info("Device disconnected");
                            // BeginInvoke runs the handlers on thread-pool threads, so they must
                            // not assume the UI thread. It takes one target at a time, so each
                            // subscriber is started on its own.
                            foreach (USBDisconnectedHandler handler in USBDisconnectedEvent?.GetInvocationList() ?? new Delegate[0])
                                handler.BeginInvoke(this, new USBDisconnectedArgs(), null, null);
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }                       
                    }
                    else
                    {
                        // The out argument writes the field directly, so _device is replaced on
                        // every scan, whether or not a device is found.
                        if (DeviceFactory.ScanForDevice(out _device))
                        {
                            try
                            {
                                foreach (USBConnectedHandler handler in USBConnectedEvent?.GetInvocationList() ?? new Delegate[0])
                                    handler.BeginInvoke(this, new USBConnectedArgs(_device), null, null);
                            }
                            catch (Exception ex)
                            {
                                Logging.Warn(ex, "");
                                // Marking the device disconnected makes the next pass scan again
                                // and retry the notification after the 400 ms pause.
                                _device.ConnectionState = FirmwareDevice.State.COM_DISCONNECTED;
                                Thread.Sleep(400);
                            }
                        }                            
                        else
                            Thread.Sleep(400);
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt during a sleep lands here; the loop then rechecks _isRunning,
                    // which Stop has already cleared.
                    Logging.Debug("Device Monitorer interrupted");
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the loop continues without a pause.
                    Logging.Error("Exception on monitoring devices. Exception=" + ex);
                }
            }

            Logging.Info("USBDeviceController stop monitoring for devices");           
        }
              
        public void Start()
        {
            if (_deviceMonitorerThread == null)
            {
                _deviceMonitorerThread = new Thread(runDeviceMonitorer);
                // A background thread does not keep the process alive when the application exits.
                _deviceMonitorerThread.IsBackground = true;
                _isRunning = true;
                _deviceMonitorerThread.Start();
                Logging.Info("USBDeviceController started");
            }
            else
                Logging.Warn("USBDeviceController already started");
        }

        /// <summary>
        /// Stops the Monitor for devices
        /// </summary>
        public void Stop()
        {
            if (_deviceMonitorerThread != null)
            {
                _isRunning = false;                
                // Interrupt wakes the thread from Thread.Sleep at once, or makes its next sleep
                // throw, so Join does not wait out a full polling delay.
                _deviceMonitorerThread.Interrupt();
                _deviceMonitorerThread.Join();
                _deviceMonitorerThread = null;
                Logging.Info("USBDeviceController stopped");
            }
            else
                Logging.Warn("USBDeviceController already stopped");
        }

        public bool IsStopped()
        {
            return _deviceMonitorerThread == null;
        }
    }
}
