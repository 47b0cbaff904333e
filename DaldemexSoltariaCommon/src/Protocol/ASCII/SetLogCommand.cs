using System.Text.RegularExpressions;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class SetLogCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "LOG";
        /// <summary>
        /// Only 0 or 1 is ever stored, so the command is always "LOG0" or "LOG1".
        /// </summary>
        private int _logLevel;

        #endregion Fields

        #region Constructors

        public SetLogCommand(bool turnOnLogging)
        {
            if(turnOnLogging)
            {
                _logLevel = 1;
            }
            else
            {
                _logLevel = 0;
            }
        }

        #endregion Constructors

        #region Methods

        public string ToCommandString()
        {
            return string.Format("{0}{1}{2}", Mnemonic, _logLevel, Delimiter);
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
                Utils.Logging.Warn(typeof(SetLogCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // The level follows the mnemonic; characters before it are dropped.
            return rspStr.Substring(match.Index + Mnemonic.Length).Trim();
        }

        #endregion Methods
    }
}
