/*
 * Builds the "DEVNR?" query and reads the device number from a reply, returning null when the
 * mnemonic is absent.
 */
using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class DevNrCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "DEVNR";

        private const int DEV_NR_LENGTH = 9;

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
                Utils.Logging.Warn(typeof(DevNrCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // "xxDEVNR123456789\r" has 17 characters, more than 5 + 9 + 1, so it is cut to
            // "DEVNR123456789" starting at the mnemonic. The next line then returns "123456789".
            rspStr = TrimCommand(rspStr, Mnemonic, DEV_NR_LENGTH);
            return rspStr.Substring(rspStr.IndexOf(Mnemonic) + Mnemonic.Length).Trim();
        }

        #endregion Methods
    }
}
