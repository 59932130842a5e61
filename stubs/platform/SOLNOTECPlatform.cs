// Stand-in for the platform's hidden strings: the real platform decodes each id into its text.
// This stand-in decodes nothing -- it hands back the id itself as text.
using System.Globalization;

namespace SOLNOTEC.Platform
{
    /// <summary>stand-in for the platform's string table</summary>
    public static class SOLNOTECPlatform
    {
        /// <summary>the id as text (the hidden strings are not decoded here)</summary>
        public static string decodeString(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
