/*
 * Builds the "ICCID?" query and extracts a 19-character ICCID from a reply. It returns null when
 * the mnemonic is absent and an empty string when the extracted text has the wrong length.
 */
using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class GetICCIDCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "ICCID";

        public const int ICCID_LEN = 19;

        #endregion Fields

        #region Methods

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
                Utils.Logging.Warn(typeof(GetICCIDCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // A reply of "ICCID", 19 digits and "\r" is exactly 5 + 19 + 1 long and stays uncut. A
            // leading character makes it longer, and it is then cut from the mnemonic on.
            rspStr = TrimCommand(rspStr, Mnemonic, ICCID_LEN);
            rspStr = rspStr.Substring(rspStr.IndexOf(Mnemonic) + Mnemonic.Length).Trim();
            // Anything other than exactly 19 characters after trimming gives an empty string,
            // which is distinct from the null for a missing mnemonic.
            if (rspStr.Length != ICCID_LEN)
            {
                return string.Empty;
            }
            return rspStr;
        }

        public static string ToCommandString()
        {
            return string.Format("{0}?{1}", Mnemonic, Delimiter);
        }

        #endregion Methods
    }
}
