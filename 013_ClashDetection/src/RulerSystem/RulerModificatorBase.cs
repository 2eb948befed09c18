/*
 * Base for components that change a ruler through ModifyRuler.
 */
using MotionInput;
using MotionInput.RayCast;
using UnityEngine;

namespace RulerSystem {
    public abstract class RulerModificatorBase : MonoBehaviour {
        public abstract void ModifyRuler(Ruler ruler);
    }
}
