/*
 * Produces random 22-character identifiers in the IFC compressed-GUID alphabet. Build splits a new
 * GUID's 16 bytes into one 8-bit group and five 24-bit groups, and Encode turns each group into
 * base-64 digits. New returns the same text as UTF-16 bytes for attributes written as Unicode.
 */
using System;
using System.Text;
using ExportToIFC;

namespace ExportToIFC
{
    public class CompressedGuidFactory
    {
        /// <summary>
        /// Digit alphabet: indexes 0-9 are '0'-'9', 10-35 are 'A'-'Z', 36-61 are 'a'-'z', 62 is '_'
        /// and 63 is '$'.
        /// </summary>
        private const string CONVERSION_TABLE_64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        private const bool UseConsequentGuids = false;

        private static uint a0;
        private static uint a1;
        private static uint a2;
        private static uint a3;
        private static uint a4;
        private static uint a5;
        static CompressedGuidFactory()
        {
        }

        public static byte[] New()
        {
            return Encoding.Unicode.GetBytes(Build());
        }
        public static string Build()
        {
            uint[] lAArray = new UInt32[6];

            string sCode;
            int iLen;

            Byte[] arrUid = Guid.NewGuid().ToByteArray();
            // Byte 15 alone fills the first group. Bytes 14 down to 0 are packed three at a time
            // with the highest index in the top bits, so each later group is below 2^24.
            lAArray[0] = (uint)arrUid[15];
            lAArray[1] = ((uint)(arrUid[14]) << 16) | ((uint)(arrUid[13]) << 8) | ((uint)(arrUid[12]));
            lAArray[2] = ((uint)(arrUid[11]) << 16) | ((uint)(arrUid[10]) << 8) | ((uint)(arrUid[9]));
            lAArray[3] = ((uint)(arrUid[8]) << 16) | ((uint)(arrUid[7]) << 8) | ((uint)(arrUid[6]));
            lAArray[4] = ((uint)(arrUid[5]) << 16) | ((uint)(arrUid[4]) << 8) | ((uint)(arrUid[3]));
            lAArray[5] = ((uint)(arrUid[2]) << 16) | ((uint)(arrUid[1]) << 8) | ((uint)(arrUid[0]));

            string StrGuid = string.Empty;
            // The first group gets len 3, which is two digits and room for 4096 values, enough for
            // one byte. The rest get len 5, which is four digits and exactly 64^4 = 2^24 values.
            // That gives 2 + 5 × 4 = 22 characters.
            iLen = 3;
            for (int i = 0; i < 6; i++)
            {
                if (!Encode(lAArray[i], out sCode, 5, iLen))
                {
                    return string.Empty;
                }
                StrGuid = StrGuid + sCode;
                iLen = 5;
            }

            return StrGuid;
        }

        /// <summary>
        /// Writes len - 1 base-64 digits of number, most significant first, by filling the buffer
        /// from the right. It fails when len exceeds 5 or when the number needs more digits.
        /// Example: 255 with len 3 gives 255 % 64 = 63 → '$', then 3 → '3', so "3$".
        /// </summary>
        private static bool Encode(uint number, out string code, int numberOfElements, int len)
        {
            code = string.Empty;
            if (len > 5)
            {
                return false;
            }
			
            uint tmpNumber = number;
            int iLen = len - 1;
            char[] sCode = new char[5];
            for (int i = 0; i < iLen; i++)
            {
                sCode[iLen - i - 1] = CONVERSION_TABLE_64[(int)(tmpNumber % 64)];
                tmpNumber /= 64;
            }
            if (tmpNumber != 0)
            {
                return false;
            }
            code = new string(sCode, 0, len - 1);
            return true;
        }
    }
}
