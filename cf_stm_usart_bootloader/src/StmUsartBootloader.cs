using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cf_stm_usart_bootloader.API;
using cf_stm_usart_bootloader.Model;
using cf_stm_usart_bootloader.Util;

namespace cf_stm_usart_bootloader
{
    /// <summary>
    /// Implements communication with an STM32 microcontrollers
    /// with preinstalled USART bootloader.
    /// </summary>
    public class StmUsartBootloader
    {
        /// <summary>
        /// Acknowledge value.
        /// </summary>
        private const byte ANSWER_ACK = 0x79;

        /// <summary>
        /// Not-Acknowledge value.
        /// </summary>
        private const byte ANSWER_NACK = 0x1F;

        /// <summary>
        /// Used command to select the USART for communication.
        /// </summary>
        private const byte USART_SELECTION = 0x7F;

        /// <summary>
        /// Used auto reset event.
        /// </summary>
        private AutoResetEvent _receiveEvent;

        /// <summary>
        /// Used buffer to save received bytes.
        /// </summary>
        private Queue<byte> _receiveBuffer;

        #region received bytes processing and states
        /// <summary>
        /// Reserved number of bytes needed for the next complete received package.
        /// </summary>
        private int _bytesToReceive;
        #endregion

        #region Transport

        /// <summary>
        /// Used to transmit and receive data.
        /// </summary>
        private IDataProvider _transport;

        #endregion

        #region Wait and resend procedure

        /// <summary>
        /// Timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Defines the number of resends before a timeout error occurs.
        /// </summary>
        public int NumOfSends { get; set; }

        /// <summary>
        /// Default wait time between response and next resend operation.
        /// </summary>
        const int DEFAULT_WAIT_TIME = 25;

        /// <summary>
        /// ACK response size.
        /// </summary>
        private const int ACK_RSP_SIZE = 1;

        #endregion

        /// <summary>
        /// Used lock object for synchronization access.
        /// </summary>
        object _syncLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dataProvider">Data provider connection.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <param name="numOfSends">Number of sends before an error is raised.</param>
        public StmUsartBootloader(IDataProvider dataProvider, int timeout = 2500, int numOfSends = 1)
        {
            // The transport is stored as given; a null provider is not rejected here and only
            // fails on the first send.
            _transport = dataProvider; 
            _receiveBuffer = new Queue<byte>();
            _receiveEvent = new AutoResetEvent(false);
            _bytesToReceive = 0;
            Timeout = timeout;
            NumOfSends = numOfSends;
        }

        /// <summary>
        /// Send the command channel selection command.
        /// </summary>
        /// <returns>True if acknowledge, otherwise false.</returns>
        public bool SendConfigureUSARTCommand()
        {
            // Every exchange holds this lock so that two callers cannot interleave command,
            // address and data frames on the one serial link.
            lock (_syncLock)
            {
                byte[] command =
                {
                    USART_SELECTION
                };
                // The selection byte has no complement byte; the bootloader uses it to detect the
                // baud rate and replies with a single ACK.
                var rsp = _transport.SendSync(command, NumOfSends, DEFAULT_WAIT_TIME, numOfExpectedAnsBytes: ACK_RSP_SIZE);
                return CheckAck(rsp, 0);
            }
        }

        /// <summary>
        /// Check if the expected ACK is inside the response buffer.
        /// </summary>
        /// <param name="rsp">Received response buffer.</param>
        /// <param name="ackPos">Position of expected ACK.</param>
        /// <returns>True if ACK is set, otherwise false.</returns>
        private bool CheckAck(byte[] rsp, int ackPos)
        {
            // Returns false for a null or too short response instead of throwing, so callers can
            // treat a missing reply like a NACK.
            if ( rsp != null && rsp.Length >= (ackPos + 1) && rsp[ackPos] == ANSWER_ACK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check for good answer of the send select usart command.
        /// </summary>
        /// <param name="rsp">Response of device.</param>
        /// <returns>True if ACK or NACK is inside the response, otherwise false.</returns>
        private bool CheckAckOrNack(byte[] rsp)
        {
            // Exactly one byte is required; a NACK also counts here because it proves the
            // bootloader is alive and listening, even if the link was already selected.
            if (rsp != null && rsp.Length == ACK_RSP_SIZE)
            {
                if (rsp[0] == ANSWER_ACK ||
                    rsp[0] == ANSWER_NACK)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get the version from the bootloader.
        /// </summary>
        /// <returns>StmBootloader version.</returns>
        public StmBootloaderVersion GetVersion()
        {
            // Two tries, each of which may itself resend once, so at most four version requests
            // are sent before null is returned.
            return GetVersionContinouous(2);
        }

        /// <summary>
        /// Get the version information.
        /// </summary>
        /// <param name="maxTries">Number of maximum tries before exit.</param>
        /// <returns>Version if there no error, otherwise null.</returns>
        private StmBootloaderVersion GetVersionContinouous(int maxTries)
        {
            // are we done yet
            if (maxTries <= 0)
            {
                return null;
            }

            lock (_syncLock)
            {
                Daldemex.SoltaRia.Utils.Logging.Debug("Get version");
                // Five bytes are expected: ACK, version byte, two option bytes and a closing ACK.
                var response = _transport.SendSync(StmCommand.GET_VERSION_AND_READ_PROTECTION_STATUS.ToCommand(), NumOfSends, DEFAULT_WAIT_TIME, 5);
                Daldemex.SoltaRia.Utils.Logging.Debug("Get version - response " + BitConverter.ToString(response ?? new byte[0]));

                try
                {
                    if (!CheckAck(response, 0))
                    {
                        Daldemex.SoltaRia.Utils.Logging.Debug("Get version is resend");
                        response = _transport.SendSync(StmCommand.GET_VERSION_AND_READ_PROTECTION_STATUS.ToCommand(), NumOfSends, DEFAULT_WAIT_TIME, 5);
                        Daldemex.SoltaRia.Utils.Logging.Debug("Get version is resend - response " + BitConverter.ToString(response));

                        if (!CheckAck(response, 0))
                        {
                            // The recursive call takes the lock again on the same thread, which
                            // Monitor allows, and counts down to the null return at zero tries.
                            return GetVersionContinouous(maxTries - 1);
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // are we done now
                    if (maxTries <= 0)
                    {
                        return null;
                    }

                    // If recovery fails, control falls through to the response checks below, which
                    // then work on the response already received.
                    if (TryToRecover())
                    {
                        return GetVersionContinouous(maxTries - 1);
                    }
                }
                catch
                {
                    // Any other error during the retry is reported as "no version" instead of
                    // being thrown.
                    return null;
                }

                if (response == null)
                {
                    throw new TimeoutException("Bootloader did not ACK.");
                }

                if (response.Length == 0)
                {
                    throw new TimeoutException("Bootloader did not send any response.");
                }

                StmBootloaderVersion version = null;

                // The version byte is parsed before the closing ACK is checked; it is discarded
                // unless the full five-byte frame is valid.
                if (response.Length > 1)
                {
                    version = StmBootloaderVersion.CreateFromByte(response[1]);
                }

                // success
                if (response.Length == 5 && CheckAck(response, 4))
                {
                    return version;
                }

                // not success
                return null;
            }
        }

        /// <summary>
        /// Clears the receive buffer.
        /// </summary>
        public void ClearReceiveBuffer()
        {
            // Only the local queue is cleared; bytes still held by the transport are not touched.
            _receiveBuffer.Clear();
        }

        /// <summary>
        /// Get the product identification.
        /// </summary>
        /// <returns>Product ID.</returns>
        public ushort GetProductID()
        {
            lock (_syncLock)
            {
                // Reply layout: ACK, N = 1 (the number of ID bytes minus one), PID MSB, PID LSB,
                // then a closing ACK.
                var result = _transport.SendSync(StmCommand.GET_ID.ToCommand(), NumOfSends, DEFAULT_WAIT_TIME, numOfExpectedAnsBytes: 5);

                if (result == null || result.Length < 5 || !CheckAck(result, 0) || !CheckAck(result, 4))
                {
                    return 0;
                }

                return (ushort)(result[2] << 8 | result[3]);
            }
        }

        /// <summary>
        /// Get device information.
        /// </summary>
        /// <returns>Device information like version and supported commands.</returns>
        public StmDeviceInformation GetDeviceInformation()
        {
            lock (_syncLock)
            {
                // Reply layout: ACK, byte count, version byte, command codes, then a closing ACK,
                // so at least four bytes are needed.
                var result = _transport.SendSync(StmCommand.GET_COMMAND.ToCommand(), NumOfSends, 30, numOfExpectedAnsBytes: 20);

                if (result == null || result.Length < 4)
                {
                    return null;
                }

                StmBootloaderVersion version = StmBootloaderVersion.CreateFromByte(result[2]);

                var deviceInformation = new StmDeviceInformation();
                deviceInformation.Version = version;

                // The last byte is left out because it is the closing ACK and not a command code.
                for (int i = 3; i < result.Length - 1; i++)
                {
                    // Codes that no enum member defines are still stored, as plain numeric values.
                    deviceInformation.SupportedCommands.Add((StmCommand)result[i]);
                }

                if (CheckAck(result, result.Length - 1))
                {
                    return deviceInformation;
                }
            }

            return null;
        }

        /// <summary>
        /// Read a block of memory.
        /// </summary>
        /// <param name="startAddress">Address of the first byte.</param>
        /// <param name="numBytes">Number of bytes to read.</param>
        /// <returns>The bytes read, or null if the device did not acknowledge.</returns>
        public byte[] ReadMemory(uint startAddress, byte numBytes)
        {
            lock (_syncLock)
            {
                byte[] result = _transport.SendSync(StmCommand.READ_MEMORY_COMMAND.ToCommand(), NumOfSends, DEFAULT_WAIT_TIME, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                if (!CheckAck(result, 0))
                {
                    return null;
                }

                if (!SendAddressAndChecksum(startAddress))
                {
                    return null;
                }

                // The count goes out as N-1 with its complement; the device answers with an ACK
                // followed by the data.
                var numOfBytesToRead = (byte)(numBytes - 1);
                byte[] lenArray = { numOfBytesToRead, Utils.XORChecksum(numOfBytesToRead) };
                result = _transport.SendSync(lenArray, NumOfSends, DEFAULT_WAIT_TIME, numOfExpectedAnsBytes: numBytes + 1);

                if (!CheckAck(result, 0) || result.Length < numBytes + 1)
                {
                    return null;
                }

                return result.Skip(1).Take(numBytes).ToArray();
            }
        }

        /// <summary>
        /// Send go command to go to a specific address and start execution there.
        /// </summary>
        /// <param name="startAddress">Address, typically 0x08000000.</param>
        /// <returns>True if no problem, otherwise false.</returns>
        public bool GoToAddress(uint startAddress)
        {
            lock (_syncLock)
            {
                // The address is sent only after the command itself has been ACKed; otherwise the
                // bootloader would read the address bytes as a new command.
                byte[] result = _transport.SendSync(StmCommand.GO_COMMAND.ToCommand(), NumOfSends, DEFAULT_WAIT_TIME, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                if (!CheckAck(result, 0))
                {
                    return false;
                }

                return SendAddressAndChecksum(startAddress);
            }
        }

        /// <summary>
        /// Write a block into flash memory.
        /// </summary>
        /// <param name="startAddress">Flash address where the block shall be placed.</param>
        /// <param name="data">Line of data to write into flash memory.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool WriteMemoryCommand(uint startAddress, byte[] data)
        {
            // The length is sent as N-1 in a single byte, so 1 to 256 bytes is the range that
            // fits.
            if (data == null || data.Length == 0 || data.Length > 256)
            {
                throw new ArgumentException("Cannot write null data or data with length more than 256.");
            }

            lock (_syncLock)
            {
                Daldemex.SoltaRia.Utils.Logging.Debug("Write memory at address " + startAddress.ToString("X"));

                byte[] response = _transport.SendSync(StmCommand.WRITE_MEMORY_COMMAND.ToCommand(), NumOfSends, 20, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                Daldemex.SoltaRia.Utils.Logging.Debug("Resonse " + BitConverter.ToString(response ?? new byte[0]));

                if (!CheckAck(response, 0))
                {
                    // return error
                    return false;
                }

                if (!SendAddressAndChecksum(startAddress))
                {
                    Daldemex.SoltaRia.Utils.Logging.Debug("Send address failed");
                    return false;
                }

                // For example 256 bytes are sent as 0xFF, and 1 byte as 0x00.
                var numOfBytesToWrite = (byte)(data.Length - 1);
                byte[] lenArray = { numOfBytesToWrite };

                // The length, data and checksum are sent as separate writes with no reply between
                // them; only the checksum write waits for the ACK.
                _transport.Send(lenArray);

                var checksum = Utils.XORChecksum(data);

                _transport.Send(data);

                // The checksum covers the length byte and all data bytes, so the length must be
                // mixed in as well.
                checksum ^= numOfBytesToWrite;

                byte[] checksumBytes = { checksum };

                // A single send with 100 ms of waiting leaves time for the flash write to finish
                // before the ACK arrives.
                byte[] result = _transport.SendSync(checksumBytes, 1, 100, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                Daldemex.SoltaRia.Utils.Logging.Debug("Response of sending data " + BitConverter.ToString(result ?? new byte[0]));

                if (result != null)
                {
                    return CheckAck(result, 0);
                }

                return false;
            }
        }

        /// <summary>
        /// Sends a global erase command.
        /// </summary>
        /// <returns></returns>
        public bool GlobalEraseCommand()
        {
            lock (_syncLock)
            {
                byte[] result = _transport.SendSync(StmCommand.ERASE_COMMAND.ToCommand(), NumOfSends, 20, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                if (!CheckAck(result, 0))
                {
                    return false;
                }

                // 0xFF with its checksum 0x00 selects the global erase, which takes as long as an
                // erase of many pages.
                byte[] globalErase = { 0xFF, 0x00 };
                result = _transport.SendSync(globalErase, NumOfSends, 3000, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                return CheckAck(result, 0);
            }
        }

        /// <summary>
        /// Sends the erase command.
        /// </summary>
        /// <param name="pagesToErase">Array of pages to erase.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool EraseMemoryCommand(byte[] pagesToErase)
        {
            // The count byte holds the page count minus one (AN3155), and the checks keep the count
            // between 1 and 254.
            if (pagesToErase.Length == 0 || pagesToErase.Length >= 255)
            {
                throw new ArgumentException("Array pagesToErase must not be empty or larger than 255 entries.");
            }

            lock (_syncLock)
            {
                // Layout: count - 1, page numbers, then an XOR of the count byte and all page numbers.
                var command = new byte[pagesToErase.Length + 2];
                command[0] = (byte) (pagesToErase.Length - 1);

                // first to check checksum
                for (int i = 0; i < pagesToErase.Length; i++)
                {
                    command[i + 1] = pagesToErase[i];
                }

                var checksum = (Utils.XORChecksum(command.Take(pagesToErase.Length + 1).ToArray()));

                command[command.Length - 1] = checksum;

                byte[] result = _transport.SendSync(StmCommand.ERASE_COMMAND.ToCommand(), NumOfSends, 20, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                if (!CheckAck(result, 0))
                {
                    return false;
                }

                // The erase can take a long time, so a 3000 ms wait is allowed before the ACK.
                result = _transport.SendSync(command, NumOfSends, 3000, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                return CheckAck(result, 0);
            }
        }


        /// <summary>
        /// Erase extended flash memory.
        /// </summary>
        /// <param name="pageNumbersToErase">Page numbers to erase.</param>
        /// <returns></returns>
        public bool ExtendedEraseCommand(ushort[] pageNumbersToErase, int timeoutToErasePages)
        {
            // check if there are even pages given, if not abort here, because 
            // an extended erase with no pages clears the whole memory
            if (pageNumbersToErase.Length == 0) 
            {
                return true;
            }

            lock (_syncLock)
            {
                Daldemex.SoltaRia.Utils.Logging.Debug("Send extended erase command");
                var result = _transport.SendSync(StmCommand.EXTENDED_ERASE_COMMAND.ToCommand(), NumOfSends, 1000, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                if (!CheckAck(result, 0))
                {
                    Daldemex.SoltaRia.Utils.Logging.Debug("no ack received");

                    return false;
                }

                // we have to send number of frames first. We have coded it without
                // the two last bytes value, so we have to subtract one now.
                // look for manual how it is used
                byte[] lengthOfFramesByte = Utils.FromUInt16ToMSBFirst((ushort)(pageNumbersToErase.Length - 1));
                List<byte> addresses = new List<byte>();
                addresses.AddRange(lengthOfFramesByte);
                // now add the paga numbers
                foreach (var pageNumber in pageNumbersToErase)
                {
                    addresses.AddRange(Utils.FromUInt16ToMSBFirst(pageNumber));
                }

                // add checksum of that
                var checksum = Utils.XORChecksum(addresses.ToArray());

                addresses.Add(checksum);

                Daldemex.SoltaRia.Utils.Logging.Debug("Erase pages");
                result = _transport.SendSync(addresses.ToArray(), NumOfSends, timeoutToErasePages, numOfExpectedAnsBytes: ACK_RSP_SIZE);

                return CheckAck(result, 0);
            }
        }

        /// <summary>
        /// Sends the write protect command.
        /// </summary>
        /// <param name="sectorsToProtect">Array of pages or sectors to protect.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool WriteProtectCommand(byte[] sectorsToProtect)
        {
            if (sectorsToProtect.Length == 0 || sectorsToProtect.Length > 255)
            {
                throw new ArgumentException("Array sectorsToProtect may not be empty or larger than 255");
            }
           
            lock (_syncLock)
            {
                // These protection commands pass 1 as the minimum wait time and 20 as the expected
                // answer size, unlike the other commands, which wait DEFAULT_WAIT_TIME for one
                // byte.
                byte[] result = _transport.SendSync(StmCommand.WRITE_PROTECT_COMMAND.ToCommand(), NumOfSends, 1, 20);

                if (!CheckAck(result, 0))
                {
                    // return error
                    return false;
                }

                var writeProtect = new byte[sectorsToProtect.Length + 2];
                // The count goes out as N-1 (AN3155); 255 entries are accepted here, unlike in the
                // erase command.
                writeProtect[0] = (byte)(sectorsToProtect.Length - 1);

                // first to check checksum
                for (int i = 0; i < sectorsToProtect.Length; i++)
                {
                    writeProtect[i + 1] = sectorsToProtect[i];
                }

                var checksum = (Utils.XORChecksum(writeProtect.Take(sectorsToProtect.Length + 1).ToArray()));

                writeProtect[writeProtect.Length - 1] = checksum;

                result = _transport.SendSync(writeProtect, NumOfSends, 1, 20);

                return CheckAck(result, 0);
            }
        }

        /// <summary>
        /// Sends the write unprotect command.
        /// </summary>
        /// <returns>True if the command response is acknowledge.</returns>
        public bool WriteUnprotectCommand()
        {
            lock (_syncLock)
            {
                byte[] result = _transport.SendSync(StmCommand.WRITE_UNPROTECT_COMMAND.ToCommand(), NumOfSends, 1, 20);
                return CheckAck(result, 0);
            }
        }

        /// <summary>
        /// Sends the readout protect command.
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        public bool ReadoutProtectCommand()
        {
            lock (_syncLock)
            {
                byte[] result = _transport.SendSync(StmCommand.READOUT_PROTECT_COMMAND.ToCommand(), NumOfSends, 1, 20);
                return CheckAck(result, 0);
            }
        }

        /// <summary>
        /// Sends the readout unprotect command.
        /// </summary>
        /// <returns>True if readout protection is disabled, otherwise false.</returns>
        public bool ReadoutUnprotectCommand()
        {
            lock (_syncLock)
            {
                byte[] result = _transport.SendSync(StmCommand.READOUT_UNPROTECT_COMMAND.ToCommand(), NumOfSends, 1, 20);
                return CheckAck(result, 0);
            }
        }
        
        /// <summary>
        /// Wait for ACK value but with timeout.
        /// </summary>
        /// <param name="timeout">Timeout in ms.</param>
        /// <returns></returns>
        private bool WaitForACK(int timeout)
        {
            try
            {
                return WaitForACKOrTimeout(timeout);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wait for ACK value but with timeout.
        /// </summary>
        /// <returns></returns>
        private bool WaitForACK()
        {
            return WaitForACK(Timeout);
        }

        /// <summary>
        /// Wait for ack inside buffer and dequeue - or throw timeout exception.
        /// </summary>
        /// <param name="timeout">Timeout in ms.</param>
        /// <returns></returns>
        private bool WaitForACKOrTimeout(int timeout)
        {
            // The event is reset first so that a signal left over from an earlier wait does not
            // end this wait early.
            _receiveEvent.Reset();
            _bytesToReceive = 1;

            // Bytes already queued are used at once and no wait is needed.
            if (_receiveBuffer.Count >= _bytesToReceive || _receiveEvent.WaitOne(timeout))
            {
                if (_receiveBuffer.Dequeue() == ANSWER_ACK)
                {
                    return true;
                }

                return false;
            }

            throw new TimeoutException();
        }

        /// <summary>
        /// This function tries to recover from not responding device.
        /// </summary>
        /// <returns>True if recovering is successful, otherwise false.</returns>
        private bool TryToRecover()
        {
            // Up to 256 selection bytes are sent; the first non-null reply of any kind ends the
            // loop.
            for (int i = 0; i < 256; i++)
            {
                byte[] response = _transport.SendSync(new byte[] { USART_SELECTION }, NumOfSends, 1, 20);

                if (response != null)
                {
                    return CheckAckOrNack(response);
                }
            }

            return false;
        }

        /// <summary>
        /// Send an address with the corresponding bytes.
        /// </summary>
        /// <param name="address">Address to use.</param>
        /// <returns>True if successful, otherwise false.</returns>
        private bool SendAddressAndChecksum(uint address)
        {
            var data = Utils.FromUInt32ToMSBFirst(address);
           
            // The address and its checksum go out in two writes; only the checksum write waits for
            // the ACK.
            _transport.Send(data);
           
            // For example 0x08000000 gives the bytes 08 00 00 00 and the checksum 0x08.
            var checksum = Utils.XORChecksum(data);

            byte[] buff = _transport.SendSync(new[] { checksum }, NumOfSends, DEFAULT_WAIT_TIME, numOfExpectedAnsBytes: ACK_RSP_SIZE);

            return CheckAck(buff, 0);
        }


        /// <summary>
        /// Wait until a packet is received.
        /// </summary>
        /// <returns>True if received correctly, otherwise false.</returns>
        private byte[] WaitForACKAndReadPacket()
        {
            if (!WaitForACK())
            {
                return null;
            }

            // The packet length byte holds N-1, so one is added back.
            int bytesToRead = ReadNumberOfBytes() + 1;

            // Because of the added one, this is reached only when the byte count is negative.
            if (bytesToRead <= 0)
            {
                return new byte[0];
            }

            return WaitForNumberOfBytesAndRead(bytesToRead);
        }



        /// <summary>
        /// Wait for numbers of bytes inside the receive buffer.
        /// </summary>
        /// <param name="numBytes">Number of bytes to wait for.</param>
        /// <returns>Requested bytes or null if there is a timeout.</returns>
        private byte[] WaitForNumberOfBytesAndRead(int numBytes)
        { 
            _receiveEvent.Reset();
            _bytesToReceive = numBytes;

            if (_bytesToReceive <= _receiveBuffer.Count || _receiveEvent.WaitOne(Timeout))
            {
                return DequeueFromReceiveBuffer(_bytesToReceive);
            }

            return null;
        }

        /// <summary>
        /// Read the number inside the received packet.
        /// </summary>
        /// <returns>Number of bytes inside packet.</returns>
        private int ReadNumberOfBytes()
        {
            _receiveEvent.Reset();
            _bytesToReceive = 1;

            // Waits a fixed 2000 ms rather than Timeout; on a timeout 0 is returned, which the
            // caller then reads as a one-byte packet.
            if (_bytesToReceive <= _receiveBuffer.Count || _receiveEvent.WaitOne(2000))
            {
                return _receiveBuffer.Dequeue();
            }

            return 0;
        }


   

        /// <summary>
        /// Dequeue a number of bytes from the receive buffer.
        /// </summary>
        /// <param name="num">Number of bytes.</param>
        /// <returns>Requested bytes array.</returns>
        private byte[] DequeueFromReceiveBuffer(int num)
        {
            // Asking for more bytes than are queued throws instead of returning a partial array.
            if (num <= 0 || num > _receiveBuffer.Count)
            {
                throw new IndexOutOfRangeException();
            }

            byte[] result = new byte[num];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = _receiveBuffer.Dequeue();
            }

            return result;
        }
    }  
}
