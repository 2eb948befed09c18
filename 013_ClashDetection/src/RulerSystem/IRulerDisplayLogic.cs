/*
 * Supplies a ruler's display text, flags for showing the value and the delta, and the x, y and z
 * delta strings.
 */
using RulerSystem;
using UnityEngine;

namespace RulerSystem
{
    public interface IRulerDisplayLogic
    {
        string DisplayValue { get; }

        bool NeedToShowValue { get; }
        bool NeedToShowDelta { get; }

        void GetDisplayDelta(out string x, out string y, out string z);
    }
}
