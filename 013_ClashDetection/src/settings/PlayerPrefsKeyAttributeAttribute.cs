/*
 * Attribute that carries one string key, set in its constructor and read-only afterwards.
 */
using System;

namespace settings
{
    public sealed class PlayerPrefsKeyAttributeAttribute : System.Attribute
    {
        public string Key { get; private set; }

        public PlayerPrefsKeyAttributeAttribute(string key)
        {
            Key = key;
        }
    }
}
