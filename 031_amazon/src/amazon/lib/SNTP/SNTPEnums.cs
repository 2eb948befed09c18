using System;
using System.Net.Sockets;

namespace amazon.lib.SNTP
{
    /// <summary>
    /// These are the two-bit leap indicator values, 0 to 3, from the SNTP header.
    /// </summary>
    public enum LeapIndicator
    {
        NoWarning = 0,
        LastMinute61Seconds = 1,
        LastMinute59Seconds = 2,
        Alarm = 3
    }

    public enum VersionNumber
    {
        Version3 = 3,
        Version4 = 4
    }

    /// <summary>
    /// These are the three-bit mode field values, 0 to 7.
    /// </summary>
    public enum Mode
    {
        Reserved = 0,
        SymmetricActive = 1,
        SymmetricPassive = 2,
        Client = 3,
        Server = 4,
        Broadcast = 5,
        ReservedNTPControl = 6,
        ReservedPrivate = 7
    }

    /// <summary>
    /// The field only defines 0 to 15 here, and only Primary (1) gives meaning to
    /// ReferenceIdentifier.
    /// </summary>
    public enum Stratum
    {
        Unspecified = 0,
        Primary = 1,
        Secondary = 2,
        Secondary3 = 3,
        Secondary4 = 4,
        Secondary5 = 5,
        Secondary6 = 6,
        Secondary7 = 7,
        Secondary8 = 8,
        Secondary9 = 9,
        Secondary10 = 10,
        Secondary11 = 11,
        Secondary12 = 12,
        Secondary13 = 13,
        Secondary14 = 14,
        Secondary15 = 15
    }

    // ReferenceIdentifier field of SNTP message (apply for Primary Stratum only)
    // https://tools.ietf.org/html/rfc2030#section-3
    // http://support.ntp.org/bin/view/Main/SelectingOffsiteNTPServers#Finding_Additional_Public_NTP_Serv
    public enum ReferenceIdentifier : uint
    {
        /// <summary>
        /// Each value is the identifier's ASCII code packed big-endian into four bytes, with
        /// shorter codes padded with zero bytes. For example, PPS gives 0x50505300.
        /// </summary>
        LOCL = 1280262988, // Uncalibrated local clock
        PPS = 1347441408, // Atomic clock or other pulse-per-second source
        ACTS = 1094931539, // NIST dialup modem service
        USNO = 1431522895, // USNO modem service
        PTB = 1347699200, // PTB (Germany)
        TDF = 1413760512, // Allouis (France) Radio 164 kHz
        DCF = 1145259520, // Mainflingen (Germany) Radio 77.5 kHz
        MSF = 1297303040, // Rugby (UK) Radio 60 kHz
        WWV = 1465341440, // Ft. Collins (US) Radio 2.5, 5, 10, 15, 20 MHz
        WWVB = 1465341506, // Boulder, CO Radio 60 kHz
        WWVH = 1465341512, // Kaui, Hawaii (US) Radio 2.5, 5, 10, 15 MHz
        CHU = 1128813824, // Ottawa (Canada) Radio 3330, 7335, 14670 kHz
        LORC = 1280266819, // LORAN-C radionavigation system
        OMEG = 1330464071, // OMEGA radionavigation system
        GPS = 1196446464, // Global Positioning Service & also NOVA GPS receiver
        GOES = 1195724627 // Geostationary Orbit Environment Satellite
    }
}
