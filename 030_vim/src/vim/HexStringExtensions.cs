// New in the build: written from its caller (009 AppShareGUIMaster.CadLinksAndClashes.cs, a project folder name read as its hex id).
using System.Globalization;

namespace vim
{
    public static class HexStringExtensions
    {
        /// <summary>The string as a hexadecimal number; def when it is not one.</summary>
        public static int ParseHex(this string s, int def)
        {
            int v;
            return int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }
}
