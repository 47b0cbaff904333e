/*
 * Drives a serial port with a queued writer thread and an event-driven reader that gathers bytes
 * until a delimiter byte arrives. Start opens the port, discards stale input, subscribes the
 * receive handler and starts the send thread. It also creates the send queue, so Send and SendSync
 * work only after Start. SendSync clears the receive state, queues its string and polls until the
 * handler publishes a delimiter-terminated string or time runs out. Stop ends the thread,
 * unsubscribes, and closes and disposes the port.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Communication
{
    public class SerialCommunicator
    {
        #region Fields

        /// <summary>
        /// Replaced by a new empty queue on every Start, so strings queued before a restart are
        /// dropped.
        /// </summary>
        protected BlockingCollection<string> _stringsToSend;

        /// <summary>
        /// Written by the receive handler on the port's event thread and polled by SendSync; null
        /// means no delimiter has been seen since the last reset.
        /// </summary>
        protected string _receivedString;

        protected bool _isRunning;

        private Thread _sendThread;

        protected SerialPort _serialPort;

        protected string _port;

        protected int _baudRate;

        protected Parity _parity;

        protected int _dataBits;

        protected StopBits _stopBits;

        protected bool _rtsCtsEnable;

        protected char _delimiter;

        /// <summary>
        /// Holds every byte since the last reset; when full, writing wraps to index 0 and
        /// overwrites the oldest bytes.
        /// </summary>
        protected byte[] _receiveBuffer;

        protected int _receiveBufferOffset;

        #endregion Fields

        #region Properties

        public SerialPort SerialPort
        {
            get
            {
                return _serialPort;
            }
        }

        public uint SendDelayMs
        {
            get;
            set;
        }

        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
        }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// Only stores the settings and allocates the receive buffer; the port is created and
        /// opened in Start.
        /// </summary>
        public SerialCommunicator(char delimiter, string port, int baudRate, Parity parity, int dataBits, StopBits stopBits, bool rtsCtsEnable, int receiveBufferSize = 1024)
        {
            _port = port;
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _rtsCtsEnable = rtsCtsEnable;
            _delimiter = delimiter;

            _receiveBuffer = new byte[receiveBufferSize];
            _receivedString = null;
        }

        #endregion Constructors

        #region Methods

        public void Send(string data)
        {
            _stringsToSend.Add(data);
        }

        /// <summary>
        /// Returns the delimiter-terminated text if it arrived in time. If
        /// returnDataWithoutDelimiter is set and bytes came without a delimiter, it returns those
        /// raw bytes. It returns null if nothing usable arrived and an empty string if an exception
        /// occurred.
        /// </summary>
        public string SendSync(string data, int timeoutInMs, bool returnDataWithoutDelimiter = false)
        {
            try
            {
                // Resetting before queuing keeps the reply to this string from being wiped after
                // it arrives.
                resetReceiveBuffer();
                Utils.Logging.Debug("add to send=" + data);
                _stringsToSend.Add(data);
                // One millisecond is 10,000 ticks, so 500 ms puts the deadline 5,000,000 ticks
                // ahead; the wait can overrun by one 10 ms sleep.
                long timeout = DateTime.Now.Ticks + (timeoutInMs * 10000L);
                while (string.IsNullOrEmpty(_receivedString) && DateTime.Now.Ticks < timeout)
                {
                    Thread.Sleep(10);
                }

                //This may be usefull if the communication protocol does no use a delimiter for the response
                // --> the complete receive buffer is returned in this case!
                if (string.IsNullOrEmpty(_receivedString) && returnDataWithoutDelimiter && _receiveBufferOffset > 0)
                {
                    return Encoding.ASCII.GetString(_receiveBuffer, 0, _receiveBufferOffset);
                }
                return _receivedString;
            }
            catch (Exception ex)
            {
                Utils.Logging.Error(ex, "");
            }
            return String.Empty;
        }

        private void resetReceiveBuffer()
        {
            _receiveBufferOffset = 0;
            _receivedString = null;
        }

        private void PerformSendTask()
        {
            Utils.Logging.Debug("Start send thread");
            while (_isRunning)
            {
                try
                {
                    // Blocks until a string is queued; Interrupt from Stop wakes it with
                    // ThreadInterruptedException.
                    var data = _stringsToSend.Take();
                    if (data != null)
                    {
                        try
                        {
                            Utils.Logging.Debug("Send data=" + data);
                            // A failed write is swallowed so the thread keeps serving the queue.
                            _serialPort.Write(data.ToCharArray(), 0, data.Length);
                            if(SendDelayMs > 0) {
                                Thread.Sleep((int)SendDelayMs);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        if (_isRunning)
                        {
                            //wait for other to add to the list, test for cancellation
                            Thread.Sleep(100);
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    Utils.Logging.Debug("Send task interrupted");
                    break;
                }
                catch (Exception ex)
                {
                    Utils.Logging.Debug("Send task excepction occured: " + ex);
                }
            }
            Utils.Logging.Debug("Send task stopped");
        }

        public virtual void Start()
        {
            if (!_isRunning)
            {
                _serialPort = new SerialPort(_port, _baudRate, _parity, _dataBits, _stopBits);
                if (_rtsCtsEnable)
                {
                    _serialPort.Handshake = Handshake.RequestToSend;
                }
                // No write timeout while opening; both timeouts become one second once the port is
                // open.
                _serialPort.WriteTimeout = -1;         
                _stringsToSend = new BlockingCollection<string>();
                try
                {
                    if (_serialPort.IsOpen)
                    {
                        try
                        {
                            Utils.Logging.Debug("Serial port was already open --> close it");
                            _serialPort.Close();
                            Thread.Sleep(300);
                        }
                        catch (Exception)
                        {

                        }
                    }
                    _serialPort.Open();
                    _serialPort.ReadTimeout = 1000;
                    _serialPort.WriteTimeout = 1000;
                    //clear receive buffer
                    while (_serialPort.BytesToRead > 0)
                    {
                        // Bytes left from earlier traffic are dropped so they do not mix into the
                        // first reply.
                        _serialPort.ReadByte(); 
                    }
                    _serialPort.DataReceived += SerialPort_DataReceived;
                    // Set before the thread starts because the send loop exits as soon as it reads
                    // false.
                    _isRunning = true;
                    _sendThread = new Thread(PerformSendTask) { IsBackground = true };
                    _sendThread.Start();
                }
                catch (UnauthorizedAccessException uax)
                {
                    Utils.Logging.Error(uax, "");
                    throw uax;
                }
                catch (Exception ex)
                {
                    Utils.Logging.Error(ex, "");
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Runs on the port's event thread and appends every byte available now to the receive
        /// buffer. On each delimiter byte the buffer from index 0 is published, delimiter included.
        /// The buffer is not cleared after a delimiter, so "OK\rDEVNR123\r" after one reset
        /// publishes "OK\r" and then "OK\rDEVNR123\r". That is why the parsers search for their
        /// mnemonic anywhere in the reply.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int count = _serialPort.BytesToRead;
            byte[] buffer = new byte[count];
            _serialPort.Read(buffer, 0, count);
            for (int i = 0; i < buffer.Length; i++)
            {
                if (_receiveBufferOffset >= _receiveBuffer.Length)
                {
                    // With the default 1024-byte buffer, 1030 bytes without a delimiter leave only
                    // the last 6, at indexes 0 to 5.
                    _receiveBufferOffset = 0;
                }
                _receiveBuffer[_receiveBufferOffset++] = buffer[i];
                if (buffer[i] == _delimiter)
                {
                    // Includes the delimiter and everything since the last reset, so callers trim
                    // it themselves.
                    //only framing of \r\n --> so we do not need to remove the leading and traling
                    _receivedString = Encoding.ASCII.GetString(_receiveBuffer, 0, _receiveBufferOffset);
                }
            }
            Utils.Logging.Debug("Received string=" + Encoding.ASCII.GetString(_receiveBuffer, 0, _receiveBufferOffset));
        }

        public void Stop()
        {
            Utils.Logging.Debug("Stop serial communicator");
            // Cleared first so the send loop ends after the interrupt instead of waiting for more
            // data; before any Start only this flag changes.
            _isRunning = false;
            if (_serialPort != null)
            {
                try
                {
                    try
                    {
                        if (_sendThread != null)
                        {
                            _sendThread.Interrupt();
                            Utils.Logging.Debug("Interrupt send thread");
                            // Waits for the send thread to finish before the port it writes to is
                            // closed.
                            _sendThread.Join();
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Logging.Debug(e.ToString());
                    }

                    // A new delegate for the same method and instance compares equal, so this
                    // removes the handler added in Start.
                    _serialPort.DataReceived -= new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                        Utils.Logging.Debug("close serial port");
                    }
                    _serialPort.Dispose();
                }
                catch (Exception e)
                {
                    Utils.Logging.Debug(e.ToString());
                }              
            }
        }

        #endregion Methods
    }
}
