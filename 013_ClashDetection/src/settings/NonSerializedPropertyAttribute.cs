/*
 * Marker attribute with no data; it matters only to code that checks for it.
 */
using System;

namespace settings
{
    public sealed class NonSerializedPropertyAttribute : System.Attribute
    {
        public NonSerializedPropertyAttribute()
        {

        }
    }
}
