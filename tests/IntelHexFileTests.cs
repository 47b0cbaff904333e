/*
 * Exercises IntelHexFile parsing through TestData.Hex, which reads a file as an image from
 * 0x08000000, along with the STM32 CRC calculator. The first test round-trips a file through
 * SaveToFile and compares the regions, the start address and the raw bytes. The others write small
 * hex files to temp paths and expect malformed input to raise InvalidHexFileException.
 */
using System.IO;
using System.Linq;
using cf_stm_usart_bootloader.Util.Crc;
using Daldemex.Support.HexFileReader;
using Xunit;

namespace Soltaria.Tests
{
    public class IntelHexFileTests
    {
        [Fact]
        public void ReadsRegionsAndStartAddressAndSavesThemAgain()
        {
            var hex = TestData.Hex(TestData.File("application_opti.hex"));

            var regions = hex.GetMemoryRegions().Select(r => (r.StartAddress, r.Size)).ToArray();
            // Regions are given as absolute address and size. The last one ends at 0x08001000 +
            // 0x900 = 0x08001900, which is offset 0x1900 from the image base, hence the
            // 0x1900-byte comparison below.
            Assert.Equal(new[] { (0x08000000u, 32u), (0x08000800u, 16u), (0x08001000u, 0x900u) }, regions);
            Assert.Equal(0x08001801u, hex.LinearStartAddress);

            string saved = Path.GetTempFileName();
            using (var writer = new StreamWriter(saved))
                hex.SaveToFile(writer);
            var again = TestData.Hex(saved);
            File.Delete(saved);

            Assert.Equal(regions, again.GetMemoryRegions().Select(r => (r.StartAddress, r.Size)).ToArray());
            Assert.Equal(hex.LinearStartAddress, again.LinearStartAddress);
            byte[] before = new byte[0x1900], after = new byte[0x1900];
            hex.ReadMemory(0, before, 0, 0x1900);
            again.ReadMemory(0, after, 0, 0x1900);
            Assert.Equal(before, after);
        }

        [Fact]
        public void LineWithABadChecksumIsRefused()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, ":020000040800F2\n:0400000001020304F0\n:00000001FF\n");

            Assert.Throws<InvalidHexFileException>(() => TestData.Hex(file));
            File.Delete(file);
        }

        [Fact]
        public void ImageFromAnOffsetInsideASegmentKeepsItsDataAndRefusesDataBeyondItsEnd()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, ":020000040800F2\n:0410000001020304E2\n:00000001FF\n");

            byte[] image = new byte[4];
            // With the image based at 0x08001000, the record's four bytes land at offset 0. A
            // window of only 2 bytes cannot hold them, so the second constructor call throws.
            using (var reader = new BinaryReader(File.OpenRead(file)))
                new IntelHexFile(reader, 0x08001000, 0x100).ReadMemory(0, image, 0, 4);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, image);

            using (var reader = new BinaryReader(File.OpenRead(file)))
                Assert.Throws<InvalidHexFileException>(() => new IntelHexFile(reader, 0x08001000, 2));
            File.Delete(file);
        }

        [Fact]
        public void Stm32CrcOfOneWord()
        {
            Assert.Equal(0xDF8A8A2Bu, new Stm32Crc32Calculator().Calculate(0x12345678u));
        }
    }
}
