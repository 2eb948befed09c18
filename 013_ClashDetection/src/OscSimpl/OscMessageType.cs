/*
 * Lists the kinds of payload an OSC message can carry, from a whole message to single typed
 * values.
 */
using System;

namespace OscSimpl
{
    public enum OscMessageType
    {
        OscMessage,
        Float,
        Double,
        Int,
        Long,
        String,
        Char,
        Bool,
        Color,
        Blob,
        TimeTag,
        ImpulseNullEmpty
    }
}
