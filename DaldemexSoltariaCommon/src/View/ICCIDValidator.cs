using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Daldemex.Soltaria.Common.Protocol.ASCII;

namespace Daldemex.Soltaria.Common.View
{
    /// <summary>
    /// ICCID validator
    /// </summary>
    public class ICCIDValidator : ValidationRule
    {
        /// <summary>
        /// May only contain numbers
        /// </summary>
        private const string ICCID_REGEX = "(\\d){19}$";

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
            // A value that is not a string becomes null here and fails as an incorrect ICCID.
            string iccidNumber = value as string;
            return BasicValidation(iccidNumber);
        }

        /// <summary>
        /// does a basic validation of the ICCID
        /// </summary>
        /// <param name="iccid">ICCID to check, must be a number with 19 digits</param>
        /// <returns>validationresult</returns>
        protected ValidationResult BasicValidation(string iccid)
        {
            var regex = new Regex(ICCID_REGEX);
            // The pattern is anchored only at the end, so the length check of 19 is what rules out
            // leading characters.
            if (string.IsNullOrWhiteSpace(iccid) || !regex.IsMatch(iccid) || iccid.Length != GetICCIDCommand.ICCID_LEN)
            {
                return new ValidationResult(false, "Incorrect ICCID must be a number with 19 digits");
            }
            return ValidationResult.ValidResult;
        }
    }
}
