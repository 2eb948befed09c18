/*
 * Get returns a new list of all three texture options, in declaration order, on each call.
 */
using System.Collections.Generic;
using vim;

namespace BribeRo
{
    public class Textures
    {
        public enum TextureNames
        {
            NoTextures,
            StandardTextures,
            HighResolutionTextures
        }

        public static IEnumerable<TextureNames> Get()
        {
            return new List<TextureNames>
            {
                TextureNames.NoTextures,
                TextureNames.StandardTextures,
                TextureNames.HighResolutionTextures
            };
        }
    }
}
