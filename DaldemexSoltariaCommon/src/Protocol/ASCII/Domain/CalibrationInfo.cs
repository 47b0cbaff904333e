/*
 * Splits RawData on commas into date, deviation and VCO fields and recomputes each property from
 * RawData on every access. Empty or null RawData gives empty strings, deviation 0, IsCalibrated
 * false and the default VCO.
 */
using System;
using System.Linq;

namespace Daldemex.Soltaria.Common.Protocol.ASCII.Domain
{
    public class CalibrationInfo
    {
        #region Fields

        private const int dateIndex = 0;

        private const int deviationIndex = 1;

        private const int vcoIndex = 2;

        /// <summary>
        /// Equals ushort.MaxValue; returned for empty RawData and for a missing or unreadable VCO
        /// field.
        /// </summary>
        public const ushort DEFAULT_VCO_VALUE = 65535;

        #endregion Fields

        #region Properties

        public string Date
        {
            get
            {
                if (string.IsNullOrEmpty(RawData))
                {
                    return string.Empty;
                }
                // Without a comma the whole RawData is taken as the date.
                return RawData.Split(delimiterChars)[dateIndex];
            }
        }

        public string Deviation
        {
            get
            {
                if (string.IsNullOrEmpty(RawData))
                {
                    return string.Empty;
                }
                // Empty if RawData has no comma.
                return RawData.Split(delimiterChars).ElementAtOrDefault(deviationIndex) ?? string.Empty;
            }
        }

        public bool IsCalibrated()
        {
            // The device reports "--" in the deviation when there is no calibration, and an answer
            // without a deviation is no calibration either.
            if(string.IsNullOrEmpty(Deviation) || Deviation.Contains("--"))
            {
                return false;
            }
            return true;
        }

        public int DeviationNumber
        {
            get
            {
                if (string.IsNullOrEmpty(Deviation) || Deviation.Contains("--"))
                {
                    return 0;
                }
                int retVal = 0;
                string deviation = Deviation;
                // The format is fixed: the sign is at index 0, one seconds digit at index 1 and
                // five digits at indexes 3 to 7, and the result is the digit times 100000 plus the
                // five digits. For example, "+1.00250" gives 100250 and "-0.01234" gives -1234. A
                // shorter text or non-digits there make int.Parse throw.
                string sec = deviation.Substring(1, 1);
                retVal += int.Parse(sec) * 100000;
                string ms = deviation.Substring(3, 5);
                retVal += int.Parse(ms);
                if (deviation[0] == '-')
                {
                    retVal *= -1;
                }
                return retVal;
            }
        }

        public ushort VCO
        {
            get
            {
                if (string.IsNullOrEmpty(RawData))
                {
                    return DEFAULT_VCO_VALUE;
                }
                else
                {
                    ushort val;

                    // Skips the first six characters of the third field before reading the number;
                    // a missing or short field and any parse failure fall back to the default.
                    string vcoField = RawData.Split(delimiterChars).ElementAtOrDefault(vcoIndex) ?? string.Empty;
                    // A third field "XXXXXX 4095" leaves " 4095", which trims to 4095. Numbers
                    // above 65535, negative values or text fall back to the default.
                    if (vcoField.Length >= 6 && ushort.TryParse(vcoField.Substring(6).Trim(), out val))
                    {
                        return val;
                    }
                }
                return DEFAULT_VCO_VALUE;
            }
        }

        #endregion Properties

        /// <summary>
        /// Nothing is parsed when this is set; every property reads it afresh.
        /// </summary>
        public string RawData { get; set; }

        private char[] delimiterChars = { ',' };
    }
}
