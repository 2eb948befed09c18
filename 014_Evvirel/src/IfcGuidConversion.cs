// New in the build: written from its caller (TeklaEvvirelIdGenerator: an object's id is the IFC form of its GUID).
using System;

namespace Evvirel
{
    /// <summary>
    /// The 22-character IFC form of a GUID: its 128 bits, first byte then five groups of three, in the
    /// IFC base-64 alphabet.
    /// </summary>
    public static class IfcGuidConversion
    {
        const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static IfcGloballyUniqueId ConvertToIfcGuid(Guid guid)
        {
            var hex = guid.ToString("N");
            var bytes = new byte[16];
            for (int i = 0; i < 16; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

            var chars = new char[22];
            Write(bytes[0], chars, 0, 2);
            for (int g = 0; g < 5; g++)
                Write((bytes[1 + g * 3] << 16) | (bytes[2 + g * 3] << 8) | bytes[3 + g * 3], chars, 2 + g * 4, 4);
            return new IfcGloballyUniqueId(new string(chars));
        }

        static void Write(int value, char[] chars, int at, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                chars[at + i] = Digits[value % 64];
                value /= 64;
            }
        }
    }
}
