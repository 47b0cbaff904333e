using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Daldemex.Soltaria.Common.View
{
    /// <summary>
    /// MAC-Address validator 
    /// </summary>
    public class MACAddressValidator : ValidationRule
    {
        /// <summary>
        /// Six hexadecimal pairs separated by minus or colon
        /// </summary>
        private const string MAC_ADDRESS_REGEX_MINUS = @"[A-Fa-f0-9]{2}(-)[A-Fa-f0-9]{2}(-)[A-Fa-f0-9]{2}(-)[A-Fa-f0-9]{2}(-)[A-Fa-f0-9]{2}(-)[A-Fa-f0-9]{2}$";
        /// <summary>
        /// Neither pattern is anchored at the start, so the length check below is what rejects
        /// leading characters.
        /// </summary>
        private const string MAC_ADDRESS_REGEX_COLON = @"[A-Fa-f0-9]{2}(:)[A-Fa-f0-9]{2}(:)[A-Fa-f0-9]{2}(:)[A-Fa-f0-9]{2}(:)[A-Fa-f0-9]{2}(:)[A-Fa-f0-9]{2}$";

        /// <summary>
        /// Validation method
        /// </summary>
        /// <param name="value">value to check</param>
        /// <param name="cultureInfo">culture</param>
        /// <returns>validation result</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, "value cannot be empty.");
            }
            // A value that is not a string becomes null here and is then reported as an incorrect
            // address.
            string mac = value as string;
            return BasicValidation(mac);
        }

        /// <summary>
        /// does a basic validation of the mac address
        /// </summary>
        /// <param name="macAddress">macAddress to check, if format does match DD-DD-DD-DD-DD-DD or DD:DD:DD:DD:DD:DD</param>
        /// <returns>validationresult</returns>
        protected ValidationResult BasicValidation(string macAddress)
        {
            var macaRegex = new Regex(MAC_ADDRESS_REGEX_MINUS);
            var macaRegex2 = new Regex(MAC_ADDRESS_REGEX_COLON);
            // Only 17 characters fit six pairs and five separators; with the trailing anchor this
            // pins the whole string to one format.
            if (string.IsNullOrWhiteSpace(macAddress) || ((!macaRegex.IsMatch(macAddress)) && (!macaRegex2.IsMatch(macAddress))) || macAddress.Length != 17)
            {
                return new ValidationResult(false, "Incorrect mac address, DD-DD-DD-DD-DD-DD or DD:DD:DD:DD:DD:DD format expected");
            }
            return ValidationResult.ValidResult;
        }
    }
}
