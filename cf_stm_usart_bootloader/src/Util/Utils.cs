using System;
using System.Linq;

namespace cf_stm_usart_bootloader.Util
{
    public class Utils
    {
        /// <summary>
        /// Convert a 32 bit value from a given address to 
        /// address bytes from MSB to LSB.
        /// </summary>
        /// <param name="startAddress">First flash memory address.</param>
        /// <returns>Address value of type byte[] with most significant byte first.</returns>
        internal static byte[] FromUInt32ToMSBFirst(uint startAddress)
        {
            // Big-endian byte order, as the bootloader expects for addresses.
            byte[] addrVal =
            {
                (byte) ((startAddress & 0xFF000000) >> 24),
                (byte) ((startAddress & 0x00FF0000) >> 16),
                (byte) ((startAddress & 0x0000FF00) >> 8),
                (byte) ((startAddress & 0x000000FF)),
            };

            return addrVal;
        }


        /// <summary>
        /// Convert a 16 bit value from a given address to 
        /// address bytes from MSB to LSB.
        /// </summary>
        /// <param name="startAddress">First flash memory address.</param>
        /// <returns>Address value of type byte[] with most significant byte first.</returns>
        internal static byte[] FromUInt16ToMSBFirst(ushort startAddress)
        {
            byte[] addrVal =
            {
                (byte) ((startAddress & 0xFF00) >> 8),
                (byte) ((startAddress & 0x00FF) ),
               
            };

            return addrVal;
        }

        /// <summary>
        /// Calculate the xor checksum of a buffer.
        /// </summary>
        /// <param name="buffer">Buffer of bytes.</param>
        /// <returns>Checksum value.</returns>
        internal static byte XORChecksum(byte[] buffer)
        {
            // Starting at 0 means an empty buffer gives a checksum of 0.
            byte result = 0;

            for (int i = 0; i < buffer.Length; i++)
            {
                result ^= buffer[i];
            }

            return result;
        }

        /// <summary>
        /// Calculate the xor checksum for a given byte.
        /// </summary>
        /// <param name="b">Byte to calculate.</param>
        /// <returns>The 2's complement of a given byte value.</returns>
        internal static byte XORChecksum(byte b)
        {
            // Used for the complement byte that follows each command code; for example 0x31 gives
            // 0xCE.
            return (byte) (b ^ 0xFF);
        }

        /// <summary>
        /// Concatenates two byte arrays and return the resulting array.
        /// @http://stackoverflow.com/questions/415291/best-way-to-combine-two-or-more-byte-arrays-in-c-sharp
        /// </summary>
        /// <param name="arrayA">First who determines the first part of */the resulting array</param>
        /// <param name="arrayB">Second whos content gets appended to the end of the first</param>
        /// <returns>Array containing the elements of the first array followed by 
        /// </returns>
        public static byte[] Concatenate(byte[] arrayA, byte[] arrayB)
        {
            var result = new byte[arrayA.Length + arrayB.Length];
            Buffer.BlockCopy(arrayA, 0, result, 0, arrayA.Length);
            Buffer.BlockCopy(arrayB, 0, result, arrayA.Length, arrayB.Length);

            return result;
        }
    }

    
}
