/*
 * Ruler edit strategy that places a single spot-elevation point. Activate wires the click,
 * double-click and drag motions, switches the ruler to spot-coordinate display and collapses it to
 * one point. Deactivate unhooks the same handlers and drops the data, so each Activate must be
 * paired with a Deactivate. A drag continues only if GetSelectPointType finds a handle under the
 * ray. Each drag step or double-click raycasts the mesh, snaps to the nearest vertex of the hit
 * triangle when it is close enough, and moves the point along with a gizmo direction. The endpoint
 * visual swaps between its snapped and free styles to match.
 */
using System;
using MotionInput;
using MotionInput.RayCast;
using UnityEngine;
using UnityEngine.EventSystems;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace RulerSystem
{
	public sealed class ElevationStrategy : RulerEditStrategy
	{
		private float _snapDistance;
		
		[SerializeField] private MotionBase _clickMotion;
		[SerializeField] private MotionBase _doubleClickMotion;
		[SerializeField] private ContinuousMotionBase _dragMotion;
		[SerializeField] private TwoStateStrategy _notSnapStrategy;
		[SerializeField] private TwoStateStrategy _snapStrategy;

		private PolygonRaycaster _polygonRaycaster = new PolygonRaycaster();
		private RulerRaycaster _objectPicker = new RulerRaycaster();
		private RulerEditStrategy.HandleType _mode;
		private EditorRulerData _data;
		private bool _isDragging;
		/// <summary>
		/// Compared with the dot product of the hit normal and world up; a surface whose normal
		/// points downward more steeply than this counts as a ceiling.
		/// </summary>
		private const float CeilSlopeThreshold = -0.1f;

		public override bool IsDragging() => _isDragging;
		
		public override void Activate(EditorRulerData data)
		{
			data._rulerVisualizator.FirstEndpointStrategy = _notSnapStrategy;

			_dragMotion.MotionStartEvent += MotionStartHandler;
			_dragMotion.MotionEvent += DragMotionEventHandler;
			_dragMotion.MotionStopEvent += DragStopHandler;

			_clickMotion.MotionEvent += ClickMotionHandler;

			_dragMotion.enabled = true;

			_data = data;
			_doubleClickMotion.MotionEvent += DoubleClickMotionHandler;
			_doubleClickMotion.enabled = true;

			_data._ruler.CurrentDisplayLogic = new SpotCoordinatesRulerDisplayLogic(_data._ruler);
			// Keeps the current first position but drops to one point, with the gizmo facing down
			// until a surface is hit.
			_data._ruler.SetOnePoint(_data._ruler.first.pos, Vector3.down);
			data._rulerVisualizator.Show = true;
		}

		private void DragStopHandler(object sender, RayRef e)
		{
			_isDragging = false;
		}

		public override void Deactivate()
		{
			_dragMotion.MotionStartEvent -= MotionStartHandler;
			_dragMotion.MotionEvent -= DragMotionEventHandler;
			_dragMotion.MotionStopEvent -= DragStopHandler;

			_clickMotion.MotionEvent -= ClickMotionHandler;

			_doubleClickMotion.MotionEvent -= DoubleClickMotionHandler;
			_doubleClickMotion.enabled = false;

			_dragMotion.enabled = false;
			_data = null;
			_isDragging = false;
		}

		private void DoubleClickMotionHandler(object sender, RayRef data)
		{
			PositionElevation(data);
		}

		private void ClickMotionHandler(object sender, RayRef data)
		{
			// Alt+click teleports the camera along the ray instead of editing the ruler.
			if (Input.GetKey(KeyCode.LeftAlt))
			{
				Clicks3DHelper.TeleportByRay(data.ray);
				return;
			}
		}

		private void MotionStartHandler(object sender, RayRef data)
		{
			var badObject = _objectPicker.GetObject(data.ray, SettingsService.ignoreTransparentOnClick);
			_mode = GetSelectPointType(_data, badObject);
			
			// Nothing grabbable under the cursor, so the drag is cancelled and no
			// DragMotionEventHandler steps follow.
			if (_mode == HandleType.NONE)
				_dragMotion.CancelMotion();
		}

		private void DragMotionEventHandler(object sender, RayRef data)
		{
			// _isDragging turns true only after a successful placement; a drag over empty space
			// leaves it false.
			if (!PositionElevation(data))
				return;
				
			_isDragging = true;
		}

		private bool PositionElevation(RayRef data)
		{
			if (GetNearestPosition(data, out Vector3 nearestPosition, out bool isSnapped, out Vector3 gizmoForward))
			{
				_data._ruler.SetOnePoint(nearestPosition, gizmoForward);
				_data._rulerVisualizator.FirstEndpointStrategy = isSnapped ? _snapStrategy : _notSnapStrategy;

				return true;
			}

			return false;
		}
		
		private bool GetNearestPosition(RayRef data, out Vector3 result, out bool snapped, out Vector3 gizmoForward)
		{
			if (_polygonRaycaster.Raycast(data.ray, SettingsService.ignoreTransparentOnClick, out SceneBuilder.RaycastHitObj hit, out Vector3 v1, out Vector3 v2, out Vector3 v3))
			{
				var raycastHit = Clicks3DHelper.Convert(hit);
				
				//need to find nearest vertex, compare its distance to snap
				var nearest = v1;
				
				// Squared distances are enough to pick the nearest of the three triangle vertices.
				var snapDelta = (raycastHit.point - v1).sqrMagnitude;
				var currentDelta = (raycastHit.point - v2).sqrMagnitude;
				if (currentDelta < snapDelta)
				{
					snapDelta = currentDelta;
					nearest = v2;
				}

				currentDelta = (raycastHit.point - v3).sqrMagnitude;
				if (currentDelta < snapDelta)
				{
					snapDelta = currentDelta;
					nearest = v3;
				}

				// The snap threshold grows with the hit distance and is compared against a squared
				// distance. For example, a hit 10 units away gives 0.13, so any vertex within
				// about 0.36 units snaps.
				_snapDistance = raycastHit.distance * 0.013f;
				snapped = snapDelta <= _snapDistance;
				result = snapped ? nearest : raycastHit.point;
				// A floor (normal up, dot 1) gives a downward gizmo, and a ceiling (normal down,
				// dot -1) gives an upward one.
				gizmoForward = Vector3.Dot(raycastHit.normal, Vector3.up) > CeilSlopeThreshold ? Vector3.down : Vector3.up;

				return true;
			}

			snapped = false;
			
			// On a miss the outputs are placeholders, and PositionElevation leaves the ruler
			// untouched.
			result = default;
			gizmoForward = Vector3.down;
			
			return false;
		}
	}
}
