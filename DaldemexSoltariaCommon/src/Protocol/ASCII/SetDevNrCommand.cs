/*
 * Builds the command that writes a serial number to the device and checks the reply for its
 * mnemonic.
 */
using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class SetDevNrCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "DEVNR";

        #endregion Fields

        #region Methods

        public static string ToCommandString(string serialNumber)
        {
            // Longer numbers are cut to their first nine characters, the length DevNrCommand reads
            // back.
            if (serialNumber.Length > 9)
            {
                serialNumber = serialNumber.Substring(0, 9);
            }
            return string.Format("{0}{1}{2}", Mnemonic, serialNumber, Delimiter);
        }

        /// <summary>
        /// Tries to parse the string representation of a response into a CommandReponseObj
        /// </summary>
        /// <param name="rspStr">the raw string</param>
        /// <returns>the reponse obj</returns>
        public static string TryParse(string rspStr)
        {
            // A null or empty reply gives an empty string without a warning, unlike a reply
            // lacking the mnemonic, which gives null.
            if(string.IsNullOrEmpty(rspStr))
            {
                return string.Empty;
            }
            var match = Regex.Match(rspStr, Mnemonic);
            if (!match.Success)
            {
                Utils.Logging.Warn(typeof(SetDevNrCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // Returns just "DEVNR" as the acknowledgement.
            return rspStr.Substring(match.Index, Mnemonic.Length).Trim();
        }

        #endregion Methods
    }
}
