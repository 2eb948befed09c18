// New in the build: written from its caller (Tooltip3D: x?.Get()?.Do(y => attribs.Add(y))).
using System;

namespace aux
{
    public static class DoExtension
    {
        /// <summary>
        /// Runs action on the value and hands the value on, so it ends a ?. chain.
        /// </summary>
        public static T Do<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
