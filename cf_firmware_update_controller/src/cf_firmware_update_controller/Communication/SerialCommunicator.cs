/*
 * Wraps a serial port for command and reply exchanges with a device. StartConnection opens the
 * port, hooks HandleSerialDataReceived and starts a background thread that writes queued buffers,
 * and StopCommunication clears the connected flag and closes the port. The receive handler pushes
 * each chunk of read bytes into _receivedPackets and counts it in _receivedBytes. While a
 * synchronous exchange is active, the handler also releases a one-slot semaphore. SendSync writes
 * a command, waits on that semaphore, then polls the byte count before joining the queued chunks
 * into one reply, while Send writes and returns at once.
 */
using cf_stm_usart_bootloader.API;
using System;
using System.IO.Ports;
using System.Threading;

namespace cf_firmware_update_controller.Communication
{
    using cf_stm_usart_bootloader.Util;
    using System.Collections.Concurrent;

    public class SerialCommunicator : ICommunicator, IDataProvider
    {
        #region Event Variables

        public event EventHandler ConnectionEndedEvent;

        #endregion

        #region Variable Declarations
        /// <summary>
        /// Items here are taken and written one at a time by the send thread; each StartConnection
        /// creates a new collection.
        /// </summary>
        protected BlockingCollection<byte[]> _dataToSend;
        /// <summary>
        /// Chunks from the receive handler, in arrival order; SendSync swaps in a new collection
        /// before each exchange, so its reply holds only chunks that arrive after that.
        /// </summary>
        protected BlockingCollection<byte[]> _receivedPackets;
        protected bool _isConnected = false;
        private Thread _sendThread;

        /// <summary>
        /// Starts at 0 with a maximum of 1, so several releases by the receive handler leave at
        /// most one pending wake-up.
        /// </summary>
        protected System.Threading.Semaphore _syncCommandsSem = null;

        protected SerialPort _serialPort;

        /* connection config port */
        protected string _port;
        protected int _baudRate;
        protected Parity _parity;
        protected int _dataBits;
        protected StopBits _stopBits;
        protected bool _rtsCtsEnable;
        protected int _sendDelayMs;
        private byte[] _rspData = null;
        /// <summary>
        /// Counts bytes received since the last SendSync reset it; SendSync compares it with the
        /// expected answer length.
        /// </summary>
        private int _receivedBytes = 0;
        /// <summary>
        /// Set by SendSync and cleared only by Send; while it is set, each received chunk releases
        /// the semaphore.
        /// </summary>
        private bool _sync;

        #endregion

        #region IDataProvider Variable Declarations
        protected byte[] _receiveBuffer;
        protected int _receiveBufferOffset;
        protected byte[] _lastSendCmd;
        #endregion

        #region Constructor & Destructor
        /// <summary>
        /// Only stores settings and builds receive-side objects; the port is not opened until
        /// StartConnection.
        /// </summary>
        public SerialCommunicator(string port, int baudRate, Parity parity, int dataBits, StopBits stopBits, bool rtsCtsEnable, int receiveBufferSize = 1024, int sendDelayMs = 5)
        {
            _port       = port;
            _baudRate   = baudRate;
            _parity     = parity;
            _dataBits   = dataBits;
            _stopBits   = stopBits;
            _rtsCtsEnable = rtsCtsEnable;
            _sendDelayMs = sendDelayMs;
            _receiveBuffer = new byte[receiveBufferSize];
            _receivedPackets = new BlockingCollection<byte[]>();
            _syncCommandsSem = new Semaphore(0, 1);
        }
        #endregion

        #region Connection Handling
        /// <summary>
        /// Returns false if already connected or if opening fails, with the error logged; each
        /// successful call creates a new port object and a new send queue.
        /// </summary>
        public bool StartConnection()
        {
            if (_isConnected)
                return false;

            _serialPort = new SerialPort(_port, _baudRate, _parity, _dataBits, _stopBits);
            
            if (_rtsCtsEnable)  
                _serialPort.Handshake = Handshake.RequestToSend;

            _serialPort.WriteTimeout = -1;
            _dataToSend = new BlockingCollection<byte[]>();
            
            try
            {
                if (_serialPort.IsOpen)
                    try { _serialPort.Close(); } catch (Exception) { }  // sometimes these ports are zombies --> so close them first if they are open

                _serialPort.Open();
                _serialPort.ReadTimeout = 1000;
                _serialPort.WriteTimeout = 1000;
                // Bytes left in the driver from before the connection are dropped so they are not
                // read as a reply.
                _serialPort.DiscardInBuffer();
                _serialPort.DataReceived += HandleSerialDataReceived;
                _isConnected = true;
                _sendThread = new Thread(PerformSendTask);
                _sendThread.IsBackground = true;
                _sendThread.Start();
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Daldemex.SoltaRia.Utils.Logging.Error("SerialCommunicator " + ex);
                return false;
            }
            catch (Exception ex)
            {
                Daldemex.SoltaRia.Utils.Logging.Error("SerialCommunicator " + ex);
                return false;
            }
        }
        public void StopCommunication()
        {
            // Cleared first, so SendSync's loops stop at their next check and the send thread
            // stops after its next item.
            _isConnected = false;

            if (_serialPort != null)
            {
                try
                {
                    // The handler is detached before the port is closed and disposed; errors
                    // during shutdown are ignored.
                    _serialPort.DataReceived -= HandleSerialDataReceived;

                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();

                    }

                    _serialPort.Dispose();
                }
                catch
                {
                    // do nothing
                }
            }
        }

        private void RaiseConnectionEndedEvent()
        {
            ConnectionEndedEvent?.Invoke(this, null);
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        #endregion Connection Handling

        #region Implementation

        /// <summary>
        /// Take blocks until an item is queued, and _isConnected is checked between items. A null
        /// item pauses the loop for a second. Write errors are logged without ending the loop.
        /// </summary>
        private void PerformSendTask()
        {
            while (_isConnected)
            {
                byte[] item = _dataToSend.Take();
                if (item == null)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                try
                {
                    // Unread bytes are dropped before writing so that data received afterwards
                    // belongs to this command.
                    _serialPort.DiscardInBuffer();
                    _lastSendCmd = item;
                    _serialPort.Write(item, 0, item.Length);
                    Daldemex.SoltaRia.Utils.Logging.Debug("Send bytes via serial: " + BitConverter.ToString(item));
                    if (_sendDelayMs > 0)
                        Thread.Sleep(_sendDelayMs);
                }
                catch (Exception ex)
                {
                    Daldemex.SoltaRia.Utils.Logging.Error("Error while sending serial data " + ex);
                }
            }
        }

        /// <summary>
        /// Reads only the bytes available when the event fires, so one reply can arrive as several
        /// chunks. Each chunk is queued and counted.
        /// </summary>
        private void HandleSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (_serialPort.BytesToRead > 0)
                {
                    byte[] data = new byte[_serialPort.BytesToRead];
                    
                    _serialPort.Read(data, 0, data.Length);
                    _receivedPackets.Add(data);
                    _receivedBytes += data.Length;
                    Daldemex.SoltaRia.Utils.Logging.Debug("Bytes added: " + BitConverter.ToString(data));
                    // Release throws once the single slot is already taken; that exception is
                    // caught and ignored, which keeps the count at one.
                    if (_sync)
                    {
                        try
                        {
                            _syncCommandsSem.Release();
                        }
                        catch (Exception) { }
                    }

                }

            }
            catch (Exception ex)
            {
                Daldemex.SoltaRia.Utils.Logging.Error("Receiving data via serial failed:" + ex);
            }
        }

        /// <summary>
        /// Returns the joined reply, an empty array if nothing arrived, or null when not connected;
        /// exceptions are logged and rethrown. numOfSends caps the sends made while no chunk has
        /// arrived, and each send waits up to 50 ms. With minWaitTime above 0, it then polls every
        /// 5 ms until that many milliseconds pass, numOfExpectedAnsBytes bytes are in, or the
        /// connection ends. E.g. (cmd, 1, 10, 20) sends once, waits up to 50 ms, then up to 10 ms
        /// more unless 20 bytes are already in.
        /// </summary>
        public byte[] SendSync(byte[] data, int numOfSends, int minWaitTime, int numOfExpectedAnsBytes = 20)
        {
            if (_isConnected)
            {
                try
                {
                    _receivedBytes = 0;
                    _rspData = new byte[0];
                    // The receive handler adds to whichever collection this field holds, so
                    // replacing it drops chunks left from earlier traffic.
                    _receivedPackets = new BlockingCollection<byte[]>();
                    // A send is repeated only while no chunk has arrived, so a reply within the 50
                    // ms wait ends the loop after one send.
                    while (numOfSends > 0 && _receivedPackets.Count == 0 && _isConnected)
                    {
                        _serialPort.DiscardInBuffer();
                        _lastSendCmd = data;
                        _sync = true;
                        // Drops a wake-up left by chunks of an earlier reply, so the wait below is
                        // for this send.
                        _syncCommandsSem.WaitOne(0);
                        _serialPort.Write(data, 0, data.Length);
                        Daldemex.SoltaRia.Utils.Logging.Debug("Send bytes sync via serial: " + BitConverter.ToString(data));
                        if(!_syncCommandsSem.WaitOne(50)) // wait a little bit until receive event is over
                        {
                            Daldemex.SoltaRia.Utils.Logging.Info("Sending sync timeout happened");
                        }
                        numOfSends--;
                    }

                    if (minWaitTime > 0)
                    {
                        long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        while(now + minWaitTime > DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond
                            && _receivedBytes < numOfExpectedAnsBytes)
                        {
                            // wait at least until wait time exceeds or until expected amount of response sign arrived
                            if(_isConnected)
                            {
                                Thread.Sleep(5);
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    // collect responses
                    while (_receivedPackets.Count > 0)
                    {
                        // Chunks are appended in arrival order; a chunk arriving after the last
                        // Count check stays queued until the next SendSync replaces the
                        // collection.
                        _rspData = Utils.Concatenate(_rspData, _receivedPackets.Take());
                    }
                    Daldemex.SoltaRia.Utils.Logging.Debug("returned data: " + BitConverter.ToString(_rspData));
                    return _rspData;
                }
                catch (Exception ex)
                {
                    Daldemex.SoltaRia.Utils.Logging.Error("Error while sending serial data " + ex);
                    throw ex;
                }
            }
            else
            {
                Daldemex.SoltaRia.Utils.Logging.Warn("Not connected --> can't sendsync stuff");
                return null;
            }
        }

        /// <summary>
        /// Writes on the caller's thread and returns without waiting for a reply; errors are
        /// logged, not thrown.
        /// </summary>
        public void Send(byte[] data)
        {
            if (_isConnected)
            {
                try
                {
                    _serialPort.DiscardInBuffer();
                    _lastSendCmd = null;
                    // With _sync cleared, replies to this write do not release the semaphore.
                    _sync = false;
                    _serialPort.Write(data, 0, data.Length);
                    Daldemex.SoltaRia.Utils.Logging.Debug("Send bytes via serial: " + BitConverter.ToString(data));
                }
                catch (Exception ex)
                {
                    Daldemex.SoltaRia.Utils.Logging.Error("Erro while sending data " + ex);
                }
            }
            else
            {
                Daldemex.SoltaRia.Utils.Logging.Warn("Not connected --> can't send stuff");
            }
        }
    }
    #endregion Implementation
}
