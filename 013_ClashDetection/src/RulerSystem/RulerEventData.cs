/*
 * Immutable event arguments carrying a ruler's two endpoints and its mode point, compared by
 * value.
 */
using System;
using UnityEngine;

namespace RulerSystem
{
    [System.Serializable]
    public sealed class RulerEventData: EventArgs, IEquatable<RulerEventData>
    {
        public readonly Endpoint first;
        public readonly Endpoint second;
        public readonly ModePoint modePoint;

        public RulerEventData(Endpoint first, Endpoint second, ModePoint modePoint)
        {
            this.first = first;
            this.second = second;
            this.modePoint = modePoint;
        }

        public bool Equals(RulerEventData other)
        {
            if (other is null) return false;
            return Equals(first, other.first) &&
                   Equals(second, other.second) &&
                   Equals(modePoint, other.modePoint);
        }

        /// <summary>
        /// Objects of other types fall back to the base comparison, which is reference equality.
        /// </summary>
        public override bool Equals(object obj) => obj is RulerEventData cast ? Equals(cast) : base.Equals(obj);

        /// <summary>
        /// Equal instances hash alike because both use the same three fields. XOR also makes
        /// swapped first and second endpoints hash the same.
        /// </summary>
        public override int GetHashCode() => first.GetHashCode() ^ second.GetHashCode() ^ modePoint.GetHashCode();
    }
}
