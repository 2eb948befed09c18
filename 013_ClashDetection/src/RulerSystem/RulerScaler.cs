/*
 * Each frame sets the ruler's x and y scale from the camera's distance to the nearest point on the
 * segment between the endpoints. That distance is scaled by CorrectionCoef/40 and floored at
 * _minimumSize.
 */
using System;
using UnityEngine;
using static aux.UnityHelpers;

namespace RulerSystem {
	public sealed class RulerScaler : MonoBehaviour {
		[SerializeField] private Ruler _ruler;
		private const float MaxStartSize = 10;
		[SerializeField, Range(0, MaxStartSize)] private float _minimumSize = .014f;
		[SerializeField] private float CorrectionCoef = .0013f;
		private const float DivisionCoefLinear = 40;

		private void Update() {
			var centerPos = Camera3d.transform.position;
			var p1Pos = _ruler.first.pos;
			var p2Pos = _ruler.second.pos;
			var p = centerPos.nearestPointInLineSegment(p1Pos, p2Pos);
			// With the default coefficients, a distance of 1000 gives 1000 × 0.0013 / 40 = 0.0325;
			// at 100 the result 0.00325 is below 0.014, so 0.014 is used.
			var scale = Mathf.Max(_minimumSize, (centerPos - p).magnitude * CorrectionCoef / DivisionCoefLinear);
			var localScale = transform.localScale;
			localScale.x = scale;
			localScale.y = scale;
			transform.localScale = localScale;
		}
	}
}
