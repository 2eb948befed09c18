/*
 * Pairs a texture source object with a background type and compares two optional values of it.
 */
using aux;
using UnityEngine;

namespace issue
{
    public struct TextureInfo
    {
        public ITextureObject textureObj;
        public BackgroundType etype;
        /// <summary>
        /// Read through textureObj on every access, so it reflects whatever texture that object
        /// holds at the time.
        /// </summary>
        public Texture2D texture => textureObj.texture;
        
        public TextureInfo(ITextureObject textureObj, BackgroundType etype = BackgroundType.UNKNOWN)
        {
            // A null object is only logged, and the struct is still built with it.
            if (textureObj == null)
            {
                Debug.LogError("not supported");
            }
            this.textureObj = textureObj;
            this.etype = etype;
        }

        /// <summary>
        /// Two absent values are equal, and one absent value is not equal to a present one. Present
        /// values compare the exposed texture and the type, not textureObj, so two different
        /// objects exposing the same texture count as equal.
        /// </summary>
        public static bool IsTexturesEqual(TextureInfo? a, TextureInfo? b)
        {
            if (!a.HasValue && !b.HasValue)
            {
                return true;
            }
            if (a.HasValue && b.HasValue)
            {
                return a.Value.texture == b.Value.texture && a.Value.etype == b.Value.etype;
            }
            return false;
        }
    }
}
