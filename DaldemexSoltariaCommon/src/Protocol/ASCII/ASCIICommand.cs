using System;

namespace Daldemex.Soltaria.Common.Protocol.ASCII
{
    public abstract class ASCIICommand
    {
        #region Fields

        /// <summary>
        /// Every outgoing command ends with a carriage return.
        /// </summary>
        protected const char Delimiter = '\r';

        #endregion Fields

        #region Methods

        protected static string TrimCommand(string dataToParse, string Mnemonic, int payloadLen)
        {
            // Cuts only when the response is longer than mnemonic plus payload plus one
            // terminator, for example past 15 characters for "DEVNR" with 9 digits.
            if (dataToParse.Length > (Mnemonic.Length + payloadLen + 1))
            {
                int idx = dataToParse.IndexOf(Mnemonic);
                // Starts at the mnemonic, so noise before it is dropped, and keeps at most
                // mnemonic plus payload.
                dataToParse = dataToParse.Substring(idx, Math.Min(Mnemonic.Length + payloadLen, dataToParse.Length - idx));
            }
            return dataToParse;
        }

        #endregion Methods
    }
}
