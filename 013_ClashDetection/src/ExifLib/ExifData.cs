using System;

namespace ExifLib
{
    /// <summary>
    /// Tag ids in IFD0 whose values point to the Exif and GPS sub-IFDs, not tags of the image
    /// itself.
    /// </summary>
    public enum ExifIFD
    {
        Exif = 0x8769,
        Gps = 0x8825,
    }

    public enum ExifId
    {
        /// <summary>
        /// -1 lies outside the 16-bit tag id range, so it never equals a tag read from a file.
        /// </summary>
        Unknown = -1,

        // IFD0 tag ids
        ImageWidth = 0x100,
        ImageHeight = 0x101,
        Orientation = 0x0112,
        XResolution = 0x011A,
        YResolution = 0x011B,
        ResolutionUnit = 0x0128,
        DateTime = 0x0132,

        // String ids
        Description = 0x010E,
        Make = 0x010F,
        Model = 0x0110,
        Software = 0x0131,
        Artist = 0x013B,

        // Thumbnail data
        ThumbnailOffset = 0x0201,
        ThumbnailLength = 0x0202,

        // Exif IFD tags
        ExposureTime = 0x829A,
        FNumber = 0x829D,
        Copyright = 0x8298,
        FlashUsed = 0x9209,
        UserComment = 0x9286,
    }

    public enum ExifOrientation
    {
        Invalid = 0,
        TopLeft = 1,
        BottomRight = 3,
        TopRight = 6,
        BottomLeft = 8,
        Undefined = 9, // This is *not* a valid 'undefined' value.. it's simply the first invalid value
    }

    public enum ExifUnit
    {
        Undefined = 1,
        Inch = 2,
        Centimeter = 3,
    }

    // Valid only if bit 0 of FlashUsed is 1
    [Flags]
    public enum ExifFlash
    {
        /// <summary>
        /// No is zero, so HasFlag(No) is true for every value.
        /// </summary>
        No = 0x00,
        Fired = 0x01,
        StrobeReturnLightDetected = 0x06,
        On = 0x08,
        Off = 0x10,
        /// <summary>
        /// Auto is On | Off (0x08 | 0x10 = 0x18), so HasFlag(On) is also true for Auto; compare the
        /// bits masked by 0x18.
        /// </summary>
        Auto = 0x18,
        FlashFunctionPresent = 0x20,
        RedEyeReduction = 0x40,
    }

    public enum ExifTagFormat
    {
        BYTE = 1,
        STRING = 2,
        USHORT = 3,
        ULONG = 4,
        URATIONAL = 5,
        SBYTE = 6,
        UNDEFINED = 7,
        SSHORT = 8,
        SLONG = 9,
        SRATIONAL = 10,
        SINGLE = 11,
        DOUBLE = 12,
        /// <summary>
        /// Valid formats run from 1 to NUM_FORMATS inclusive; ToString on 12 may print either name.
        /// </summary>
        NUM_FORMATS = 12, // Used for validating a tag format value
    }

    public static class JpegId
    {
        public const int START = 0xFF;
        public const int SOI = 0xD8; // Start of image
        public const int SOS = 0xDA; // Start of scan
        public const int EOI = 0xD9; // End of image
        public const int COM = 0xFE; // Comment
        public const int JFIF = 0xE0; // JFIF APP0 marker/header
        public const int EXIF = 0xE1; // EXIF APP1 marker/header
        public const int IPTC = 0xED; // IPTC data
    }

    public enum ExifGpsLatitudeRef
    {
        Unknown,
        North,
        South,
    }

    public enum ExifGpsLongitudeRef
    {
        Unknown,
        East,
        West,
    }
}
