/*
 * Builds the command that writes a calibration date to the device and checks its reply for the
 * mnemonic.
 */
using System;
using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class SetCalibrationDateCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "ABGL";

        #endregion Fields

        #region Methods

        public static string ToCommandString(DateTime calibrationDate)
        {
            // The date is sent as two-digit year, month and day joined by hyphens, directly after
            // the mnemonic.
            return string.Format("{0}{1}{2}", Mnemonic, calibrationDate.ToString("yy-MM-dd"), Delimiter);
        }

        /// <summary>
        /// Tries to parse the string representation of a response into a CommandReponseObj
        /// </summary>
        /// <param name="rspStr">the raw string</param>
        /// <returns>the reponse obj</returns>
        public static string TryParse(string rspStr)
        {
            var match = Regex.Match(rspStr, Mnemonic);
            if (!match.Success)
            {
                Utils.Logging.Warn(typeof(SetCalibrationDateCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // The mnemonic itself is returned as the acknowledgement; whatever follows it in the
            // reply is ignored.
            return rspStr.Substring(match.Index, Mnemonic.Length).Trim();
        }

        #endregion Methods
    }
}
