/*
 * Holds a USB vendor ID and product ID together with their registry-style text form
 * USB\VID_xxxx&PID_xxxx, and can be built from either the numbers or the text.
 */
using System;
using System.Linq;

namespace mt1_library
{
    public class USBIdentifier
    {
        public ushort VendorId { get; private set; }
        public ushort ProductId { get; private set; }
        public string USBId { get; private set; }

        public USBIdentifier(ushort vendorId, ushort productId)
        {
            VendorId = vendorId;
            ProductId = productId;
            // Each ID becomes four uppercase hex digits, so (0x1234, 0xAB) gives
            // USB\VID_1234&PID_00AB.
            USBId = "USB\\VID_" + string.Format("{0:X4}", VendorId) + "&PID_" + string.Format("{0:X4}", ProductId);
        }

        public USBIdentifier(string usbId)
        {
            if (usbId == null
                || !usbId.Contains("USB\\")
                || !usbId.Contains("VID_")
                || !usbId.Contains("PID_"))
            {
                throw new System.ArgumentException("Invalid USBId provided: " + usbId);
            }
            // Reads the four characters after each marker as hex. Fewer than four characters
            // throws ArgumentOutOfRangeException, non-hex text throws FormatException, and USBId
            // keeps the input text unchanged.
            var vendorId = usbId.Substring(usbId.IndexOf("VID_") + 4, 4);
            VendorId = Convert.ToUInt16(vendorId, 16);
            var productId = usbId.Substring(usbId.IndexOf("PID_") + 4, 4);
            ProductId = Convert.ToUInt16(productId, 16);
            USBId = usbId;
        }
    }
}
