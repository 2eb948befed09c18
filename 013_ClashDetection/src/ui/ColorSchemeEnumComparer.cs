using System.Collections.Generic;

namespace ui
{
    /// <summary>
    /// Compares colour scheme keys as plain ints, so a dictionary keyed by them does not box.
    /// </summary>
    public sealed class ColorSchemeEnumComparer : IEqualityComparer<ColorSchemeEnum>
    {
        public bool Equals(ColorSchemeEnum x, ColorSchemeEnum y) => x == y;

        public int GetHashCode(ColorSchemeEnum obj) => (int)obj;
    }
}
