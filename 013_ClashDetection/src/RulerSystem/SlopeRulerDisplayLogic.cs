/*
 * Shows the ruler's slope instead of its length. The per-axis delta is hidden, and its texts are
 * left empty.
 */
using UnityEngine;

namespace RulerSystem {
    public sealed class SlopeRulerDisplayLogic : RulerDiplayLogicBase {
        public SlopeRulerDisplayLogic(Ruler ruler) : base(ruler) { }

        public override string DisplayValue => RulerMesurment.GetSlopeText(CalculateValue());

        public override bool NeedToShowValue => true;
        public override bool NeedToShowDelta => false;

        public override void GetDisplayDelta(out string x, out string y, out string z) {
            x = string.Empty;
            y = string.Empty;
            z = string.Empty;
        }

        /// <summary>
        /// The value is the absolute vertical part of the first endpoint's unit direction: 0 when
        /// level, 1 when vertical.
        /// </summary>
        private float CalculateValue() {var first = _ruler.first;
            return Mathf.Abs(first.forward.normalized.y);
        }
    }
}
