/*
 * Reads Intel HEX text from a BinaryReader into a byte buffer and records which addresses the file
 * actually filled as runs of contiguous bytes; it can also write those runs back out as HEX
 * records. All parsing happens in the constructor: ReadMemoryRegions fills the buffer with 0xFF,
 * then reads lines until an end-of-file record or the end of the stream, and hands each line to
 * ParseLine. ParseLine checks the checksum and acts on the record type. Extended address records
 * set _currentBaseAddress, which every later data record adds to its 16-bit address. Buffer
 * indexes are absolute addresses minus BaseAddressOffset. SaveToFile walks the regions and reads
 * their bytes back from that same buffer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;

namespace Daldemex.Support.HexFileReader
{
    public class InvalidHexFileException : Exception
    {
        public InvalidHexFileException()
          : base("Hex file could not be read because it is invalid.")
        {
        }
    }

    public class IntelHexFile
    {
        private const int MAX_MEMSIZE = 0x40000;        // 256K 

        /// <summary>
        /// Fill value for every buffer byte that no data record writes.
        /// </summary>
        protected const byte EMPTY_MEMORY = 0xFF;

        private byte[] _memory;
        private byte[] Memory
        {
            get { return _memory; }
            set { _memory = value; }
        }

        /// <summary>
        /// Before parsing this is the buffer length; after parsing it is replaced by the span from
        /// the first to the last address. With no data records both ends are UInt32.MaxValue, so
        /// the span works out to 1.
        /// </summary>
        public uint MemorySize
        {
            get;
            set;
        }
        /// <summary>
        /// Set by a start linear address record; SaveToFile writes it back only when it is
        /// non-zero.
        /// </summary>
        public uint LinearStartAddress
        {
            get;
            set;
        }
        public String FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Upper part of the address, set by type 2 and 4 records; it starts at 0 and carries over
        /// to every later data record.
        /// </summary>
        private uint _currentBaseAddress;
        private BinaryReader _binReader;

        /// <summary>
        /// Subtracted from absolute addresses to get buffer indexes; bytes below it are not stored
        /// but still count toward regions.
        /// </summary>
        private uint BaseAddressOffset;
        public IntelHexFile(BinaryReader binaryReader, uint baseAddressOffset, uint memorySize = MAX_MEMSIZE)
          : this(null, binaryReader, baseAddressOffset, memorySize)
        {
        }

        /// <summary>
        /// Runs of contiguous absolute addresses, kept in the order their first byte appeared.
        /// </summary>
        List<MemoryRegion> _memoryRegions = new List<MemoryRegion>();

        /// <summary>
        /// Parses the whole stream before returning and throws InvalidHexFileException on a bad
        /// checksum or a byte past the end of the buffer.
        /// </summary>
        public IntelHexFile(string filename, BinaryReader binaryReader, uint baseAddressOffset, uint memorySize = MAX_MEMSIZE)
        {
            _binReader = binaryReader;
            FileName = filename;

            MemorySize = memorySize;
            BaseAddressOffset = baseAddressOffset;

            ReadMemoryRegions();
        }

        /// <summary>
        /// The reader stays referenced after parsing and is closed only here, at finalization.
        /// </summary>
        ~IntelHexFile()
        {
            if (_binReader != null)
                _binReader.Close();
        }

        /// <summary>
        /// Reads on from wherever the stream currently is; after construction that is just past the
        /// end-of-file record.
        /// </summary>
        public byte[] ReadLineToByteArray()
        {
            return LineToByteArr(ReadLine());
        }

        /// <summary>
        /// Each byte becomes one char, and the '\n' is dropped; a '\r' is kept, and
        /// ReadMemoryRegions strips it.
        /// </summary>
        private string ReadLine()
        {
            string line = "";
            bool endOfLine = false;
            while (_binReader.BaseStream.Position < _binReader.BaseStream.Length && !endOfLine)
            {
                byte b = _binReader.ReadByte();
                if (b == '\n')
                {
                    endOfLine = true;
                }
                else
                {
                    line += Convert.ToChar(b);
                }
            }

            return line;
        }

        private byte[] LineToByteArr(string line)
        {
            return LineToByteArr(line, true);
        }

        /// <summary>
        /// Skips the leading character and decodes hex pairs. Without a checksum, every pair is
        /// decoded; with one, the last slot is left 0. Example: ":020000040001F9" (15 chars) gives
        /// 7 entries, 02 00 00 04 00 01 0.
        /// </summary>
        private byte[] LineToByteArr(string line, bool lineIncludesChecksum)
        {
            byte[] arr = new byte[(line.Length - 1) / 2];

            int i = 1;
            while (i < line.Length - (lineIncludesChecksum ? 2 : 0))
            {
                arr[i / 2] = Convert.ToByte(line.Substring(i, 2), 16);
                i += 2;
            }

            return arr;
        }

        private byte GetChecksum(string line)
        {
            return Convert.ToByte(line.Substring(line.Length - 2, 2), 16);
        }

        /// <summary>
        /// Returns true only for an end-of-file record, which stops the read loop.
        /// </summary>
        private bool ParseLine(int linenumber, string line)
        {
            if (line.Length > 0 && line[0] == ':')
            {
                byte[] byteArr = LineToByteArr(line);
                byte checksum = GetChecksum(line);
                byte calcChecksum = 0;

                for (int i = 0; i < byteArr.Length; i++)
                {
                    calcChecksum += byteArr[i];
                }
                // Two's complement of the byte sum. Example: 02+00+00+04+00+01 = 07, (07 ^ FF) + 1
                // = F9; the zero in the checksum slot does not change the sum.
                calcChecksum = (byte)((calcChecksum ^ 0xFF) + 1);

                if (calcChecksum != checksum)
                {
                    Trace.WriteLine("LINE WITH ILLEGAL CHECKSUM : " + calcChecksum);
                    throw new InvalidHexFileException();
                }

                Int32 dataLength = byteArr[0];
                // Record address, taken big-endian from bytes 1 and 2.
                UInt32 addr = (UInt32)((byteArr[1] & 0xFF) << 8 | byteArr[2] & 0xFF);
                RecordType recordType = (RecordType)byteArr[3];


                switch (recordType)
                {
                    case RecordType.Data:

                        {
                            for (UInt32 i = 0; i < dataLength; i++)
                            {
                                byte data = byteArr[(int)(4 + i)];
                                // Example: after an extended linear record of 0x0001 the base is
                                // 0x10000, so byte 3 of a record at 0x0200 lands at 0x10203. With
                                // an offset of 0x10000 that is buffer index 0x203.
                                var currentAddress = _currentBaseAddress + addr + i;
                                // This check also keeps the unsigned subtraction below from
                                // wrapping.
                                if (currentAddress >= this.BaseAddressOffset)
                                {
                                    try
                                    {
                                        Memory[currentAddress - this.BaseAddressOffset] = data;
                                    }
                                    catch
                                    {
                                        Trace.Write("asf");
                                        // A byte beyond the image buffer cannot be kept, so the file
                                        // does not fit this image.
                                        throw new InvalidHexFileException();
                                    }

                                }

                                // A byte grows every region that ends exactly at its address;
                                // otherwise it starts a new region of size 1. Regions are never
                                // joined to each other, so a gap or an address seen again opens a
                                // separate region.
                                bool merged = false;
                                for (int r = 0; r < _memoryRegions.Count; r++)
                                {
                                    if (_memoryRegions[r].StartAddress + _memoryRegions[r].Size == currentAddress)
                                    {
                                        _memoryRegions[r].IncreaseSize();
                                        merged = true;
                                    }

                                }
                                if (merged == false)
                                {
                                    MemoryRegion memReg = new MemoryRegion(currentAddress);
                                    memReg.IncreaseSize();
                                    _memoryRegions.Add(memReg);
                                }


                            }
                            break;
                        }
                    case RecordType.EndOfFile:

                        return true;

                    case RecordType.ExtendedLinearAddress:

                        // The two data bytes become the upper 16 bits. Example: 0x0001 gives a
                        // base of 0x10000.
                        addr = (UInt32)((byteArr[4] & 0xFF) << 8 | byteArr[5] & 0xFF);
                        _currentBaseAddress = addr << 16;

                        break;
                    case RecordType.ExtendedSegmentAddress:

                        addr = (UInt32)((byteArr[4] & 0xFF) << 8 | byteArr[5] & 0xFF);
                        // The segment value is multiplied by 16. Example: 0x1000 gives a base of
                        // 0x10000.
                        _currentBaseAddress = addr * 16;

                        break;
                    case RecordType.StartLinearAddress:

                        // Four data bytes, read big-endian.
                        LinearStartAddress = (UInt32)((byteArr[4] & 0xFF) << 24 | (byteArr[5] & 0xFF) << 16 | (byteArr[6] & 0xFF) << 8 | byteArr[7] & 0xFF);
                        break;
                    case RecordType.StartSegmentAddress:
                        Console.WriteLine("  Ignoring line with start segment address record type " + linenumber + "->" + line);
                        break;
                    default:
                        Console.WriteLine("  Ignoring line with illegal record type " + linenumber + "->" + line);
                        break;
                }
            }
            else
            {
                // Covers any line not starting with ':', including the empty line after a trailing
                // newline.
                Console.WriteLine("  Ignoring illegal line " + linenumber + "->" + line);
            }

            return false;
        }

        /// <summary>
        /// Matches only an exact start address and returns null if none matches.
        /// </summary>
        public MemoryRegion GetMemoryRegion(UInt32 startAddr)
        {
            foreach (MemoryRegion memRegion in _memoryRegions)
            {
                if (memRegion.StartAddress == startAddr)
                    return memRegion;
            }
            return null;
        }

        public List<MemoryRegion> GetMemoryRegions()
        {
            // Returns the live list, so changes made by callers affect later saving.
            return _memoryRegions;
        }

        public void PrintMemoryRegions()
        {
            Console.WriteLine("Memory regions:");
            Console.WriteLine("  (count = " + _memoryRegions.Count + ")");
            foreach (MemoryRegion memRegion in _memoryRegions)
            {
                Console.WriteLine(memRegion);
            }
        }

        /// <summary>
        /// Returns UInt32.MaxValue when there are no regions.
        /// </summary>
        public UInt32 GetFirstAddress()
        {
            if (_memoryRegions.Count == 0)
                return UInt32.MaxValue;

            uint curMinStartAddress = _memoryRegions[0].StartAddress;
            foreach (MemoryRegion curRegion in _memoryRegions)
            {
                if (curRegion.StartAddress < curMinStartAddress)
                    curMinStartAddress = curRegion.StartAddress;
            }

            return curMinStartAddress;
        }

        public UInt32 GetLastAddress()
        {
            if (_memoryRegions.Count == 0)
                return UInt32.MaxValue;

            uint curMaxEndAddress = _memoryRegions[0].StartAddress + _memoryRegions[0].Size;
            foreach (MemoryRegion curRegion in _memoryRegions)
            {
                if ((curRegion.StartAddress + curRegion.Size) > curMaxEndAddress)
                    curMaxEndAddress = curRegion.StartAddress + curRegion.Size;
            }


            // Regions store an exclusive end. Example: start 0x100 with size 0x20 ends at 0x120,
            // so the last address is 0x11F. This line is not reached when there are no regions;
            // that case returns UInt32.MaxValue above.
            return curMaxEndAddress - 1;
        }


        private void ReadMemoryRegions()
        {
            Memory = new byte[MemorySize];
            for (int i = 0; i < Memory.Length; i++)
            {
                Memory[i] = EMPTY_MEMORY;
            }

            // Line numbers are counted from 0 and only appear in console messages; lines after the
            // end-of-file record are never read.
            int linenumber = 0;
            bool endOfFileRecord = false;
            while (_binReader.BaseStream.Position < _binReader.BaseStream.Length && !endOfFileRecord)
            {
                string line = this.ReadLine();

                line = line.Replace("\r", "");
                endOfFileRecord = ParseLine(linenumber, line);

                linenumber++;
            }

            // Only the property changes here; the buffer keeps its allocated length. Example:
            // first 0x100 and last 0x11F give 0x20.
            MemorySize = this.GetLastAddress() - this.GetFirstAddress() + 1;
        }

        /// <summary>
        /// srcAddr is a buffer index, so it is relative to BaseAddressOffset rather than absolute.
        /// Array.Copy throws if either range runs past its array.
        /// </summary>
        public void ReadMemory(UInt32 srcAddr, byte[] dst, Int32 startOffset, UInt32 length)
        {
            Array.Copy(Memory, srcAddr, dst, startOffset, length);
        }

        /// <summary>
        /// Bytes come in BitConverter's machine order. Writes do not touch the regions, so bytes
        /// outside every region are never saved.
        /// </summary>
        public void WriteMemory(uint addr, ushort value)
        {
            Int32 length = 2;
            Array.Copy(BitConverter.GetBytes(value), 0, Memory, addr, length);
        }

        public void WriteMemory(uint addr, uint value)
        {
            Int32 length = 4;
            Array.Copy(BitConverter.GetBytes(value), 0, Memory, addr, length);
        }

        /// <summary>
        /// Each region opens with an extended linear address record for its high word. It is then
        /// written as 16-byte data records, with one final record of 1 to 16 bytes. Example: size
        /// 32 gives 16 bytes from the loop and 16 from the remainder step; size 16 skips the loop.
        /// </summary>
        public void SaveToFile(StreamWriter file)
        {
            foreach (MemoryRegion memRegion in _memoryRegions)
            {
                UInt32 currentMemoryAddressHi = (memRegion.StartAddress & 0xFFFF0000) >> 16;

                file.WriteLine(CreateExtendedLinearAddressRecord((ushort)currentMemoryAddressHi));

                long i = 0;
                for (; i + 16 < memRegion.Size; i += 16)
                {
                    // Emits a new extended address record if this chunk crosses into another 64 KB
                    // page.
                    currentMemoryAddressHi = CheckMemoryAddressHi((ushort)currentMemoryAddressHi, (ushort)(((memRegion.StartAddress + i) & 0xFFFF0000) >> 16), file);

                    // Only the low 16 bits of the address go into the record; the buffer is read
                    // at the region start minus BaseAddressOffset plus i.
                    file.WriteLine(CreateDataRecord((ushort)(memRegion.StartAddress + i), _memory.Skip((int)(memRegion.StartAddress - this.BaseAddressOffset + i)).Take(16).ToArray()));
                }

                if (i < memRegion.Size)
                {
                    currentMemoryAddressHi = CheckMemoryAddressHi((ushort)currentMemoryAddressHi, (ushort)(((memRegion.StartAddress + i) & 0xFFFF0000) >> 16), file);

                    file.WriteLine(CreateDataRecord((ushort)(memRegion.StartAddress + i), _memory.Skip((int)(memRegion.StartAddress - this.BaseAddressOffset + i)).Take((int)(memRegion.Size - i)).ToArray()));
                }
            }

            if (LinearStartAddress != 0)
            {
                file.WriteLine(CreateLinearStartAddressRecord(LinearStartAddress));
            }
            file.WriteLine(CreateEndOfFileRecord());
        }

        /// <summary>
        /// Writes an extended linear address record only when the high word changes, and returns
        /// the high word now in effect.
        /// </summary>
        private ushort CheckMemoryAddressHi(ushort currentMemHi, ushort newMemHi, StreamWriter file)
        {
            if (currentMemHi != newMemHi)
            {
                currentMemHi = newMemHi;
                file.WriteLine(CreateExtendedLinearAddressRecord(currentMemHi));
            }
            return currentMemHi;
        }

        string CreateEndOfFileRecord()
        {
            // The end-of-file record is fixed, so its checksum FF is written as a constant:
            // ":00000001FF".
            return ":000000" + ((byte)RecordType.EndOfFile).ToString("X2") + "FF";
        }

        string CreateLinearStartAddressRecord(uint startAddress)
        {
            // Four bytes of data carry the start address as eight hex digits.
            string dstring = ":040000" + ((byte)RecordType.StartLinearAddress).ToString("X2") + startAddress.ToString("X8");
            dstring += CalculateChecksumOfLine(dstring);

            return dstring;
        }

        string CreateDataRecord(ushort lowWordOfMemoryAddress, byte[] data)
        {
            string dstring = ":" + data.Length.ToString("X2") + lowWordOfMemoryAddress.ToString("X4") + ((byte)RecordType.Data).ToString("X2") + CreateDataStringFromByte(data);
            dstring += CalculateChecksumOfLine(dstring);

            return dstring;
        }

        string CreateDataStringFromByte(byte[] data)
        {
            StringBuilder s = new StringBuilder();
            foreach (var item in data)
            {
                s.Append(item.ToString("X2"));
            }

            return s.ToString();
        }

        string CreateExtendedLinearAddressRecord(ushort highWordOfMemoryAddress)
        {
            string dstring = ":020000" + ((byte)RecordType.ExtendedLinearAddress).ToString("X2") + highWordOfMemoryAddress.ToString("X4");
            dstring += CalculateChecksumOfLine(dstring);

            return dstring;
        }

        /// <summary>
        /// Decodes every pair, since there is no checksum yet, and applies the same
        /// two's-complement sum that ParseLine checks.
        /// </summary>
        string CalculateChecksumOfLine(string lineWithoutChecksum)
        {
            byte[] byteArr = LineToByteArr(lineWithoutChecksum, false);
            byte calcChecksum = 0;

            for (int i = 0; i < byteArr.Length; i++)
            {
                calcChecksum += byteArr[i];
            }
            calcChecksum = (byte)((calcChecksum ^ 0xFF) + 1);

            return calcChecksum.ToString("X2");
        }

        public enum RecordType : byte
        {
            Data = 0,
            EndOfFile = 0x01,
            ExtendedSegmentAddress = 0x02,
            StartSegmentAddress = 0x03,
            ExtendedLinearAddress = 0x04,
            StartLinearAddress = 0x05,
            /// <summary>
            /// Takes the implicit value 6; ParseLine reports it, like any unknown type, as an
            /// illegal record and ignores it.
            /// </summary>
            ILLEGAL
        }

        /// <summary>
        /// A start address plus a byte count that ParseLine grows by one for each contiguous byte.
        /// </summary>
        public class MemoryRegion
        {
            public UInt32 StartAddress
            {
                get;
                set;
            }

            public UInt32 Size
            {
                get;
                set;
            }

            public MemoryRegion(UInt32 startAddress)
            {
                StartAddress = startAddress;
                Size = 0;
            }

            public void IncreaseSize()
            {
                Size += 1;
            }

            public override string ToString()
            {
                // Start is shown in hex, size in decimal.
                return string.Format("Start address: 0x{0:x}, Size: {1} [byte]", StartAddress, Size);
            }
        }
    }
}
