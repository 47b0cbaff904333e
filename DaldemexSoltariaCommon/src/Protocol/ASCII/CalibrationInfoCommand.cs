using System.Text.RegularExpressions;
using Daldemex.Soltaria.Common.Protocol.ASCII.Domain;
using Utils = Daldemex.SoltaRia.Utils;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public class CalibrationInfoCommand : ASCIICommand
    {
        #region Fields

        private const string Mnemonic = "ABGL";

        #endregion Fields

        #region Methods

        public static string ToCommandString()
        {
            // A question mark after the mnemonic makes this a query.
            return string.Format("{0}?{1}", Mnemonic, Delimiter);
        }

        /// <summary>
        /// Tries to parse the string representation of a response into a CommandReponseObj
        /// </summary>
        /// <param name="rspStr">the raw string</param>
        /// <returns>the reponse obj</returns>
        public static CalibrationInfo TryParse(string rspStr)
        {
            // The mnemonic may appear anywhere in the response; the data is taken after it, so
            // leading noise is dropped.
            var match = Regex.Match(rspStr, Mnemonic);
            if (!match.Success)
            {
                Utils.Logging.Warn(typeof(CalibrationInfoCommand).Name + " TryParse failed: " + rspStr);
                return null;
            }
            // RawData keeps the comma-separated fields that CalibrationInfo splits apart.
            var response = new CalibrationInfo { RawData = rspStr.Substring(match.Index + Mnemonic.Length).Trim() };
            return response;
        }

        #endregion Methods
    }
}
