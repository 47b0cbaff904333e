// STAND-IN for the measuring device (MT1, or Opti with its version word at 0x08001004) on its USB
// serial port. Mono's SerialPort raises no DataReceived on Linux, so the stand-in takes the place
// where the program puts a SerialCommunicator: it is the ICommunicator itself.
// Application mode answers the ASCII commands the updater sends (LOG0/LOG1, NSF?, BWF); bootloader
// mode speaks the STM32 USART bootloader protocol (ST AN3155) as StmUsartBootloader sends it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using cf_firmware_update_controller.Communication;

namespace Soltaria.Stubs
{
    public class DeviceStandIn : ICommunicator
    {
        public const uint FLASH_BASE_ADDRESS = 0x08000000;
        public const int FLASH_SIZE = 0x100000;
        public const int PAGE_SIZE = 0x800;

        private const byte ACK = 0x79;
        private const byte NACK = 0x1F;
        private const byte USART_SELECTION = 0x7F;
        private const byte BOOTLOADER_VERSION = 0x31;
        private static readonly byte[] SupportedCommands = { 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x43, 0x44, 0x63, 0x73, 0x82, 0x92 };

        private readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, FLASH_SIZE).ToArray();
        private readonly uint _versionAddress;
        private readonly HashSet<int> _writeProtectedPages = new HashSet<int>();
        private readonly StringBuilder _line = new StringBuilder();
        private readonly List<byte> _frame = new List<byte>();
        private int _frameLength;
        private Action<byte[], List<byte>> _frameHandler;
        private bool _connected;
        private bool _readoutProtected;

        public event EventHandler ConnectionEndedEvent;

        /// <param name="versionAddress">Where the firmware keeps its version word.</param>
        /// <param name="firmwareVersion">The version word of the firmware in flash: year, month and minor from the low byte up.</param>
        /// <param name="startInBootloader">True for a device that waits in its bootloader.</param>
        public DeviceStandIn(uint versionAddress, uint firmwareVersion, bool startInBootloader = false)
        {
            _versionAddress = versionAddress;
            BitConverter.GetBytes(firmwareVersion).CopyTo(_flash, versionAddress - FLASH_BASE_ADDRESS);
            InBootloader = startInBootloader;
        }

        public bool InBootloader { get; private set; }

        /// <summary>
        /// A silent bootloader answers nothing, for the failure path.
        /// </summary>
        public bool BootloaderSilent { get; set; }

        public ushort ProductId { get; set; } = 0x0413;

        public byte[] ReadFlash(uint address, int count)
        {
            lock (_flash)
            {
                return _flash.Skip((int)(address - FLASH_BASE_ADDRESS)).Take(count).ToArray();
            }
        }

        public bool StartConnection()
        {
            if (_connected)
                return false;
            _connected = true;
            return true;
        }

        public void StopCommunication()
        {
            _connected = false;
        }

        public bool IsConnected()
        {
            return _connected;
        }

        public byte[] SendSync(byte[] data, int numOfSends, int minWaitTime = 10, int numOfExpectedAnsBytes = 20)
        {
            if (!_connected)
                return null;

            var answer = new List<byte>();
            // Sent again while nothing comes back, as the serial communicator does.
            for (; numOfSends > 0 && answer.Count == 0; numOfSends--)
            {
                Receive(data, answer);
            }
            return answer.ToArray();
        }

        public void Send(byte[] data)
        {
            if (_connected)
                Receive(data, new List<byte>());
        }

        private void Receive(byte[] data, List<byte> answer)
        {
            lock (_flash)
            {
                foreach (var b in data)
                {
                    if (!InBootloader)
                        ReceiveApplicationByte(b, answer);
                    else if (!BootloaderSilent)
                        ReceiveBootloaderByte(b, answer);
                }
            }
        }

        private void ReceiveApplicationByte(byte b, List<byte> answer)
        {
            if (b != '\r')
            {
                _line.Append((char)b);
                return;
            }
            string command = _line.ToString();
            _line.Clear();
            string reply = null;
            if (command == "LOG0" || command == "LOG1")
            {
                reply = command;
            }
            else if (command == "NSF?")
            {
                byte[] version = ReadFlash(_versionAddress, 3);
                reply = string.Format("NSF V{0:00}{1:X1}{2:X1}", version[0], version[1], version[2]);
            }
            else if (command == "BWF")
            {
                reply = command;
                InBootloader = true;
                _frame.Clear();
                _frameHandler = null;
            }
            if (reply != null)
                answer.AddRange(Encoding.ASCII.GetBytes(reply + "\r"));
        }

        private void ReceiveBootloaderByte(byte b, List<byte> answer)
        {
            _frame.Add(b);
            if (_frameHandler == null)
            {
                if (_frame.Count == 1 && b == USART_SELECTION)
                {
                    _frame.Clear();
                    answer.Add(ACK);
                }
                else if (_frame.Count == 2)
                {
                    byte code = _frame[0];
                    bool complementOk = _frame[1] == (byte)(code ^ 0xFF);
                    _frame.Clear();
                    if (!complementOk || !StartCommand(code, answer))
                        answer.Add(NACK);
                }
                return;
            }
            if (_frame.Count < _frameLength)
                return;

            var frame = _frame.ToArray();
            var handler = _frameHandler;
            _frame.Clear();
            _frameHandler = null;
            handler(frame, answer);
        }

        /// <summary>
        /// Waits for the next frame of the command, of the given length.
        /// </summary>
        private void Expect(int length, Action<byte[], List<byte>> handler)
        {
            _frameLength = length;
            _frameHandler = handler;
        }

        private bool StartCommand(byte code, List<byte> answer)
        {
            switch (code)
            {
                case 0x00: // GET
                    answer.Add(ACK);
                    answer.Add((byte)SupportedCommands.Length);
                    answer.Add(BOOTLOADER_VERSION);
                    answer.AddRange(SupportedCommands);
                    answer.Add(ACK);
                    return true;
                case 0x01: // GET VERSION
                    answer.AddRange(new byte[] { ACK, BOOTLOADER_VERSION, 0x00, 0x00, ACK });
                    return true;
                case 0x02: // GET ID
                    answer.AddRange(new byte[] { ACK, 0x01, (byte)(ProductId >> 8), (byte)ProductId, ACK });
                    return true;
                case 0x11: // READ MEMORY
                    if (_readoutProtected)
                        return false;
                    answer.Add(ACK);
                    ExpectAddress((address, a) => Expect(2, (n, r) =>
                    {
                        int count = n[0] + 1;
                        bool ok = n[1] == (byte)(n[0] ^ 0xFF) && InFlash(address, count);
                        r.Add(ok ? ACK : NACK);
                        if (ok)
                            r.AddRange(ReadFlash(address, count));
                    }));
                    return true;
                case 0x21: // GO
                    answer.Add(ACK);
                    ExpectAddress((address, a) => InBootloader = false);
                    return true;
                case 0x31: // WRITE MEMORY
                    answer.Add(ACK);
                    ExpectAddress((address, a) => Expect(1, (n, b) => Expect(n[0] + 2, (data, r) =>
                    {
                        int count = n[0] + 1;
                        bool ok = Checksum(n.Concat(data.Take(count))) == data[count] && InFlash(address, count)
                            && !PagesOf(address, count).Any(_writeProtectedPages.Contains);
                        if (ok)
                            Array.Copy(data, 0, _flash, address - FLASH_BASE_ADDRESS, count);
                        r.Add(ok ? ACK : NACK);
                    })));
                    return true;
                case 0x43: // ERASE: 0xFF 0x00 for all pages, else count - 1, the pages and a checksum
                    answer.Add(ACK);
                    Expect(1, (n, a) =>
                    {
                        int count = n[0] + 1;
                        if (n[0] == 0xFF)
                            Expect(1, (c, r) => r.Add(c[0] == 0x00 ? EraseAll() : NACK));
                        else
                            Expect(count + 1, (pages, r) => r.Add(Checksum(n.Concat(pages.Take(count))) == pages[count]
                                ? ErasePages(pages.Take(count).Select(p => (int)p)) : NACK));
                    });
                    return true;
                // Every count is read as a page count here, including 0xFFFF, 0xFFFE and 0xFFFD.
                // The real bootloader takes these as mass and bank erases, followed by a checksum
                // only.
                case 0x44: // EXTENDED ERASE: count - 1 and the pages in two bytes each, then a checksum
                    answer.Add(ACK);
                    Expect(2, (n, a) =>
                    {
                        int count = (n[0] << 8 | n[1]) + 1;
                        Expect(2 * count + 1, (pages, r) => r.Add(Checksum(n.Concat(pages.Take(2 * count))) == pages[2 * count]
                            ? ErasePages(Enumerable.Range(0, count).Select(i => pages[2 * i] << 8 | pages[2 * i + 1])) : NACK));
                    });
                    return true;
                case 0x63: // WRITE PROTECT: count - 1, the sectors (taken as flash pages) and a checksum
                    answer.Add(ACK);
                    Expect(1, (n, a) => Expect(n[0] + 2, (pages, r) =>
                    {
                        int count = n[0] + 1;
                        bool ok = Checksum(n.Concat(pages.Take(count))) == pages[count];
                        if (ok)
                            _writeProtectedPages.UnionWith(pages.Take(count).Select(p => (int)p));
                        r.Add(ok ? ACK : NACK);
                    }));
                    return true;
                case 0x73: // WRITE UNPROTECT
                    _writeProtectedPages.Clear();
                    answer.AddRange(new[] { ACK, ACK });
                    return true;
                case 0x82: // READOUT PROTECT
                    _readoutProtected = true;
                    answer.AddRange(new[] { ACK, ACK });
                    return true;
                case 0x92: // READOUT UNPROTECT: the flash is erased with it
                    _readoutProtected = false;
                    answer.AddRange(new[] { ACK, EraseAll() });
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads an address, MSB first, and its XOR checksum; a good one in flash is acknowledged
        /// and handed on.
        /// </summary>
        private void ExpectAddress(Action<uint, List<byte>> next)
        {
            Expect(5, (frame, answer) =>
            {
                uint address = (uint)(frame[0] << 24 | frame[1] << 16 | frame[2] << 8 | frame[3]);
                if (Checksum(frame.Take(4)) != frame[4] || !InFlash(address, 1))
                {
                    answer.Add(NACK);
                    return;
                }
                answer.Add(ACK);
                next(address, answer);
            });
        }

        private static byte Checksum(IEnumerable<byte> bytes)
        {
            return bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));
        }

        private static bool InFlash(uint address, int count)
        {
            return address >= FLASH_BASE_ADDRESS && address + count <= FLASH_BASE_ADDRESS + FLASH_SIZE;
        }

        private static IEnumerable<int> PagesOf(uint address, int count)
        {
            int first = (int)(address - FLASH_BASE_ADDRESS) / PAGE_SIZE;
            int last = (int)(address - FLASH_BASE_ADDRESS + count - 1) / PAGE_SIZE;
            return Enumerable.Range(first, last - first + 1);
        }

        private byte ErasePages(IEnumerable<int> pages)
        {
            var list = pages.ToList();
            if (list.Any(p => p >= FLASH_SIZE / PAGE_SIZE))
                return NACK;
            foreach (int page in list)
            {
                for (int i = page * PAGE_SIZE; i < (page + 1) * PAGE_SIZE; i++)
                    _flash[i] = 0xFF;
            }
            return ACK;
        }

        private byte EraseAll()
        {
            return ErasePages(Enumerable.Range(0, FLASH_SIZE / PAGE_SIZE));
        }
    }
}
