using System;

namespace FENLAFEN
{
    internal class MTParser
    {
        /// <summary>
        /// Upper-case hex, two digits a byte, with no separators.
        /// </summary>
        internal static string getHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
