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
        /// The first bytes of a hex file's image, from 0x08000000 on, as the controllers read it.
        /// </summary>
        public static byte[] Image(string file, uint size)
        {
            using (var reader = new BinaryReader(System.IO.File.OpenRead(file)))
            {
                var image = new byte[size];
                new IntelHexFile(reader, 0x08000000, 0x100000).ReadMemory(0, image, 0, size);
                return image;
            }
        }
    }
}
