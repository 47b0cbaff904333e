/*
 * Compares the same index range of two byte arrays, returning false when either array is too short
 * to hold it.
 */
namespace cf_firmware_update_controller
{
    public class ByteUtils
    {
        public static bool Compare(byte[] arrayOne, byte[] arrayTwo, int length, int offset = 0)
        {
            if (arrayOne.Length < (offset + length) ||
                arrayTwo.Length < (offset + length))
            {
                return false;
            }

            // Both arrays are read at the same index, so offset applies to each of them; a length
            // of 0 returns true.
            for (int i = offset; i < offset + length; i++)
            {
                if (arrayOne[i] != arrayTwo[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
