/*
 * Display strategies that turn a Ruler's state into label text: a main value, flags for what to
 * show, and per-axis x/y/z strings. The base class only holds the ruler. The distance variant
 * measures between the endpoints, or from a mode point, and the snap variant shows a vector
 * supplied from outside with an optional colored prefix. The spot variant shows the first
 * endpoint's coordinates converted to world space. All lengths go through
 * UnitsConverter.FormatLengthToString.
 */
using aux;
using UnityEngine;

namespace RulerSystem
{
	public abstract class RulerDiplayLogicBase : IRulerDisplayLogic
	{
		protected readonly Ruler _ruler;

		protected RulerDiplayLogicBase(Ruler ruler)
		{
			_ruler = ruler;
		}

		public abstract string DisplayValue { get; }
		public abstract bool NeedToShowValue { get; }
		public abstract bool NeedToShowDelta { get; }
		public abstract void GetDisplayDelta(out string x, out string y, out string z);
	}

	public sealed class DistanceRulerDisplayLogic : RulerDiplayLogicBase
	{
		public DistanceRulerDisplayLogic(Ruler ruler) : base(ruler)
		{
		}

		public override string DisplayValue
		{
			get { return UnitsConverter.FormatLengthToString(CalculateValue(), true); }
		}

		public override bool NeedToShowValue
		{
			get { return _ruler.pointsCount == RulerSystem.PointsCount.TWO; }
		}

		public override bool NeedToShowDelta
		{
			get { return true; }
		}

		public override void GetDisplayDelta(out string x, out string y, out string z)
		{
			x = string.Empty;
			y = string.Empty;
			z = string.Empty;

			// With fewer than two points, all three deltas stay empty strings.
			if (_ruler.pointsCount == RulerSystem.PointsCount.TWO)
			{
				// Abs below discards the sign, so the order of subtraction does not affect the
				// output.
				var delta = _ruler.first.pos - _ruler.second.pos;
				// Converted to native axes before splitting, so x, y and z follow that axis
				// convention rather than Unity's.
				delta = TypeHelper.ConvertToNative(delta);

				x = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.x), true);
				y = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.y), true);
				z = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.z), true);
			}
		}

		private float CalculateValue()
		{
			// In any non-regular mode, the value is the distance from the mode point to whichever
			// endpoint showDistanceFromFirst selects.
			if (_ruler.modePoint.mode != RulerSystem.MODE.REGULAR)
			{
				Endpoint p;
				if (!_ruler.modePoint.showDistanceFromFirst)
				{
					p = _ruler.second;
				}
				else
				{
					p = _ruler.first;
				}

				return (p.pos - _ruler.modePoint.pos).magnitude;
			}

			return (_ruler.second.pos - _ruler.first.pos).magnitude;
		}
	}

	public sealed class SnapRulerDistance : RulerDiplayLogicBase
	{
		/// <summary>
		/// Stays null until SetDistance is called; while it is null, no value is shown and the
		/// deltas stay empty.
		/// </summary>
		private Vector3? vector;
		private string labelPrefix;

		public SnapRulerDistance(Ruler ruler) : base(ruler)
		{
		}

		public void SetDistance(Vector3 vector)
		{
			this.vector = vector;
		}
		
		public override string DisplayValue
		{
			get
			{
				// A null vector formats as a zero length.
				var value = UnitsConverter.FormatLengthToString(vector?.magnitude ?? default, true);
				if (string.IsNullOrEmpty(labelPrefix))
					return value;

				// Rich-text color tag around the prefix, followed by two spaces before the value.
				return "<color=#00E1FF>" + labelPrefix + "</color>  " + value;
			}
		}

		public override bool NeedToShowValue
		{
			get { return vector.HasValue; }
		}

		public override bool NeedToShowDelta
		{
			get { return true; }
		}

		public override void GetDisplayDelta(out string x, out string y, out string z)
		{
			x = string.Empty;
			y = string.Empty;
			z = string.Empty;

			if (!vector.HasValue)
				return;

			var delta = vector.Value;
			delta = TypeHelper.ConvertToNative(delta);

			x = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.x), true);
			y = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.y), true);
			z = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.z), true);
		}

		public void ShowSnapLabel(Vector3 pos, string snapText)
		{
			// A null or empty text clears the prefix rather than setting it.
			if (string.IsNullOrEmpty(snapText))
			{
				HideSnapLabel();
				return;
			}
			labelPrefix = snapText;
		}

		public void HideSnapLabel()
		{
			labelPrefix = null;
		}
	}
	
	public sealed class SpotCoordinatesRulerDisplayLogic : RulerDiplayLogicBase
	{
		public SpotCoordinatesRulerDisplayLogic(Ruler ruler) : base(ruler)
		{
		}

		public override string DisplayValue
		{
			// The main value is only the world-space height, the y component of the converted
			// point.
			get { return UnitsConverter.FormatLengthToString(CalculateValue().y, true); }
		}

		public override bool NeedToShowValue
		{
			get { return true; }
		}

		public override bool NeedToShowDelta
		{
			get { return true; }
		}

		public override void GetDisplayDelta(out string x, out string y, out string z)
		{
			var delta = CalculateValue();

			// Signs are kept here because these are coordinates, not distances.
			delta = vim.Vector3d.ConvertToNavis(delta);
			x = UnitsConverter.FormatLengthToString(delta.x, true);
			y = UnitsConverter.FormatLengthToString(delta.y, true);
			z = UnitsConverter.FormatLengthToString(delta.z, true);
		}

		private vim.Vector3d CalculateValue()
		{
			var vimVector = aux.TypeHelper.ToVimVector3d(_ruler.first.pos);
			// When no SceneBuilder instance exists, the whole chain is null, so the raw
			// viewer-space vector is returned.
			return SceneBuilder.Instance?.project.bind3D.ConvertViewerToWorld(vimVector) ?? vimVector;
		}
	}
}
