// New in the build: written from its callers (FromInt on stored ints and radio ids, GetValues, IndexOf, NoValue).
using System;

namespace aux
{
    public static class EnumUtil
    {
        /// <summary>
        /// The enum value of a stored number, or fallback when no member has that number.
        /// </summary>
        public static T FromInt<T>(this int value, T fallback) where T : struct, Enum
        {
            return FromInt((long)value, fallback);
        }

        public static T FromInt<T>(long value, T fallback) where T : struct, Enum
        {
            object boxed = Enum.ToObject(typeof(T), value);
            return Enum.IsDefined(typeof(T), boxed) ? (T)boxed : fallback;
        }

        public static T FromInt<T>(this ulong value, T fallback) where T : struct, Enum
        {
            object boxed = Enum.ToObject(typeof(T), value);
            return Enum.IsDefined(typeof(T), boxed) ? (T)boxed : fallback;
        }

        /// <summary>
        /// All members in the order of their values.
        /// </summary>
        public static T[] GetValues<T>() where T : struct, Enum
        {
            return (T[])Enum.GetValues(typeof(T));
        }

        /// <summary>
        /// Position of value among GetValues, or -1 when it is no member.
        /// </summary>
        public static int IndexOf<T>(T value) where T : struct, Enum
        {
            return Array.IndexOf(GetValues<T>(), value);
        }

        /// <summary>
        /// A value that is no member of T (-1), for "nothing selected".
        /// </summary>
        public static T NoValue<T>() where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), -1L);
        }

        /// <summary>
        /// True and the member when the stored number is one; else false and fallback.
        /// </summary>
        public static bool TryFromInt<T>(this int value, T fallback, out T result) where T : struct, Enum
        {
            object boxed = Enum.ToObject(typeof(T), value);
            bool isMember = Enum.IsDefined(typeof(T), boxed);
            result = isMember ? (T)boxed : fallback;
            return isMember;
        }
    }
}
