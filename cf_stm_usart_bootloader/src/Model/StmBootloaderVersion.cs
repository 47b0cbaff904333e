using System.Linq;

namespace cf_stm_usart_bootloader.Model
{
    /// <summary>
    /// Used version information from bootloader.
    /// </summary>
    public class StmBootloaderVersion
    {
        /// <summary>
        /// Major version number.
        /// </summary>
        public int MajorVersion { get; set; }

        /// <summary>
        /// Minor version number.
        /// </summary>
        public int MinorVersion { get; set; }

        /// <summary>
        /// Create a string with major and minor version number.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The minor part is a single nibble, so 3.10 cannot be expressed.
            return MajorVersion + "." + MinorVersion;
        }

        /// <summary>
        /// Create a version from a byte, where
        /// major version is the higher nibble
        /// and minor version is the lower nibble.
        /// e.g. 0x41, meaning version 4.1
        /// </summary>
        /// <returns>Created version information.</returns>
        public static StmBootloaderVersion CreateFromByte(byte b)
        {
            // For example 0x31 gives major 3 and minor 1.
            int major = (b & 0xF0) >> 4;
            int minor = (b & 0x0F);

            return new StmBootloaderVersion { MajorVersion = major, MinorVersion = minor };
        }

    }
}
