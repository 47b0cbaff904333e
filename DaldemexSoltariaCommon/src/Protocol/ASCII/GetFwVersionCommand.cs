/*
 * Builds the "NSF?" query and reads the firmware version from the reply. It returns null without
 * the mnemonic and an empty string without a "V".
 */
using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class GetFwVersionCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "NSF";

        #endregion Fields

        #region Methods

        public static string ToCommandString()
        {
            return string.Format("{0}?{1}", Mnemonic, Delimiter);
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
                Utils.Logging.Warn(typeof(GetFwVersionCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }

            // Only the part between the first and second uppercase "V" is kept: "NSF V1.2\r\n"
            // splits into "NSF " and "1.2\r\n", giving "1.2".
            var splitted = rspStr.Split(new[] { "V" }, System.StringSplitOptions.None);

            if (splitted.Length > 1)
            {
                return splitted[1].Replace('\r', ' ').Replace('\n', ' ').Trim();
            }
            else
            {
                return string.Empty;
            }
        }

        #endregion Methods
    }
}
