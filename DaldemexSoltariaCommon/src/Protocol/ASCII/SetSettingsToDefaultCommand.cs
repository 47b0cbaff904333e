using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class SetSettingsToDefaultCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "STD";

        #endregion Fields

        #region Methods

        public string ToCommandString()
        {
            // Sent without a question mark, so this is an action command.
            return string.Format("{0}{1}", Mnemonic, Delimiter);
        }

        /// <summary>
        /// Tries to parse the string representation of a response into a CommandReponseObj
        /// </summary>
        /// <param name="rspStr">the raw string</param>
        /// <returns>the reponse obj</returns>
        public static string TryParse(string rspStr)
        {
            // Any response containing the mnemonic counts as an acknowledgement.
            var match = Regex.Match(rspStr, Mnemonic);
            if (!match.Success)
            {
                Utils.Logging.Warn(typeof(SetSettingsToDefaultCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // The caller gets the mnemonic back and null on failure.
            return Mnemonic;
        }

        #endregion Methods
    }
}
