using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class ClearMemoryCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "CLR";

        #endregion Fields

        #region Methods

        public string ToCommandString()
        {
            // No question mark, so the device treats this as an action and not a query.
            return string.Format("{0}{1}", Mnemonic, Delimiter);
        }

        /// <summary>
        /// Tries to parse the string representation of a response into a CommandReponseObj
        /// </summary>
        /// <param name="rspStr">the raw string</param>
        /// <returns>the reponse obj</returns>
        public static string TryParse(string rspStr)
        {
            // Success only needs the mnemonic to appear somewhere in the response.
            var match = Regex.Match(rspStr, Mnemonic);
            if (!match.Success)
            {
                Utils.Logging.Warn(typeof(ClearMemoryCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // Returns the mnemonic itself as the acknowledgement, not the device text.
            return Mnemonic;
        }

        #endregion Methods
    }
}
