using System;
using System.IO;
using Daldemex.Support.HexFileReader;

namespace Soltaria.Tests
{
    internal static class TestData
    {
        public static string File(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        /// <summary>
        /// A hex file's image from 0x08000000 on, as the controllers read it. The file is closed at
        /// once.
        /// </summary>
        public static IntelHexFile Hex(string file)
        {
            using (var reader = new BinaryReader(System.IO.File.OpenRead(file)))
                return new IntelHexFile(reader, 0x08000000, 0x100000);
        }

        /// <summary>
        /// The first bytes of a hex file's image.
        /// </summary>
        public static byte[] Image(string file, uint size)
        {
            var image = new byte[size];
            Hex(file).ReadMemory(0, image, 0, size);
            return image;
        }
    }
}
