// New in the build: written from its caller (the export to PDF dialog caps the pin size field to the digits of
// its largest value).
namespace aux
{
    public static class IntExtensions
    {
        /// <summary>
        /// The count of decimal digits of the value, its sign left out (0 has one digit).
        /// </summary>
        public static int GetNumberOfDigits(this int value)
        {
            long v = System.Math.Abs((long)value);
            int digits = 1;
            while (v >= 10)
            {
                v /= 10;
                digits++;
            }
            return digits;
        }
    }
}
