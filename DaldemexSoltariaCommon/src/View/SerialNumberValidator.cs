using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Daldemex.Soltaria.Common.View
{
    /// <summary>
    /// Serial number validator
    /// </summary>
    public class SerialNumberValidator : ValidationRule
    {
        /// <summary>
        /// May only contain numbers
        /// </summary>
        private const string SERIAL_NUMBER_REGEX = "([0-9]){9}$";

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
            // A value that is not a string becomes null here and fails the basic check.
            string serialNumber = value as string;
            return BasicValidation(serialNumber);
        }

        /// <summary>
        /// Checks of a serialnumber has a valid format
        /// </summary>
        /// <param name="serialNumber">SerialNumber</param>
        /// <returns>true if valid, false otherwise</returns>
        public bool IsValid(string serialNumber)
        {
            // This relies on ValidResult being one shared instance, since the success path returns
            // it unchanged.
            return BasicValidation(serialNumber) == ValidationResult.ValidResult;
        }

        /// <summary>
        /// does a basic validation of the serial number
        /// </summary>
        /// <param name="serialNumber">serialnumber to check, if format does match YYMMCCNNN </param>
        /// <returns>validationresult</returns>
        protected ValidationResult BasicValidation(string serialNumber)
        {
            var regex = new Regex(SERIAL_NUMBER_REGEX);
            // The pattern is anchored only at the end; the length of 9 makes the whole string
            // digits.
            if (string.IsNullOrWhiteSpace(serialNumber) || !regex.IsMatch(serialNumber) || serialNumber.Length != 9)
            {
                return new ValidationResult(false, "Incorrect serial number, YYMMCCNNN-Format expected (10 < year <= Now, Month, Charge, Number)");
            }

            // Fields by position, for example "230312045" gives year 23, month 03, charge 12,
            // number 045.
            int year = int.Parse(serialNumber.Substring(0, 2));
            int month = int.Parse(serialNumber.Substring(2, 2));
            int charge = int.Parse(serialNumber.Substring(4, 2));
            int number = int.Parse(serialNumber.Substring(6));

            // The year is compared with the current two-digit year, so a serial dated later this
            // year still passes once its year has come.
            if (!(year > 10 && year <= DateTime.Now.Year % 100 && month >= 1 && month <= 12 && charge > 0 && number > 0))
            {
                return new ValidationResult(false, "Incorrect serial number: YYMMCCNNN-Format expected (10 < year <= Now, Month, Charge, Number)");
            }
            return ValidationResult.ValidResult;
        }
    }
}
