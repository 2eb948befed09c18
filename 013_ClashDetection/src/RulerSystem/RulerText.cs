/*
 * Shows the ruler's value as a label and keeps it at the ruler's text position. Init must supply
 * the ruler before ToggleVisible(true), which subscribes to the ruler and unit-settings events;
 * hiding unsubscribes. Events refresh both position and text, while Update repositions the label
 * every frame while it is visible. Subclasses decide placement: a screen-space label above the
 * point, or a world-space label for VR.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using static aux.UnityHelpers;

namespace RulerSystem {
	public abstract class RulerText : MonoBehaviour {
		[SerializeField] private GameObject thisGO;
		[NonSerialized] private Ruler _ruler;
		[SerializeField] protected Text _text;
		[SerializeField] protected RectTransform _rTransform;

		public void Init(Ruler _ruler) => this._ruler = _ruler;

		private string _oldText;

		/// <summary>
		/// Work happens only on an actual change of visibility, so repeated calls with true never
		/// add the handlers twice.
		/// </summary>
		public void ToggleVisible(bool visible) {
			if (isVisible != visible) {
				isVisible = visible;
				thisGO.SetActive(isVisible);
				if (visible) {
					_ruler.RulerChangedEvent += RulerChangedHandler;
					SettingsService.Instance.CurrentSettings.LinearUnitsChanged	+= this.UnitsChanged;
					SettingsService.Instance.CurrentSettings.SlopeUnitsChanged	+= this.UnitsChanged;
					Refresh();
				} else {
					_ruler.RulerChangedEvent -= RulerChangedHandler;
					SettingsService.Instance.CurrentSettings.LinearUnitsChanged -= this.UnitsChanged;
					SettingsService.Instance.CurrentSettings.SlopeUnitsChanged -= this.UnitsChanged;
				}
			}
		}

		/// <summary>
		/// Generic so one method fits both the linear and the slope unit events.
		/// </summary>
		private void UnitsChanged<T>(T units) => RefreshText();
		
		protected abstract void UpdatePos(Vector3 point);

		private bool isVisible;

		private void Update() {
			if (isVisible) {
				UpdateTextPosition();
			}
		}
		
		private void RulerChangedHandler(object sender, RulerEventData e) => Refresh();

		private void RefreshText() {
			var textEnabled = _ruler.TextIsEnabled;
			_text.enabled = textEnabled;
			// When the ruler disables text the label is turned off and the cached text is left as
			// is.
			if(!textEnabled) return;
			var pText = _ruler.DisplayValue;
			
			if (TextChanged(pText)) {
				_text.text = pText;
				DisableScreenshot.Call();
			}
		}

		private void UpdateTextPosition() {
			var pPoint = _ruler.TextPosition;
			UpdatePos(pPoint);
		}

		private void Refresh() {
			UpdateTextPosition();
			RefreshText();
		}

		/// <summary>
		/// Caches the last text so the label and DisableScreenshot are touched only when the value
		/// differs.
		/// </summary>
		private bool TextChanged(string newText) {
			if (!Equals(_oldText, newText)) {
				_oldText = newText;
				return true;
			}
			return false;
		}
	}

	public class RulerTextStandard : RulerText {
		protected override void UpdatePos(Vector3 point) {
			var pWorldPos = Camera3d.WorldToScreenPoint(point);
			// A screen z of zero or less means the point is behind the camera, so the label is
			// hidden.
			_text.gameObject.SetActive(pWorldPos.z > 0);
			var anchoredPosition = ((Vector2) pWorldPos).AdoptCameraToUI();
			// The label is shifted 40 up from the projected point.
			anchoredPosition.y += 40;
			_rTransform.anchoredPosition = anchoredPosition;
		}
	}

	public class RulerTextVR : RulerText {
		protected override void UpdatePos(Vector3 point) {
			// Places the label one camera-up unit above the point and points its forward from the
			// camera toward it.
			_rTransform.position = point + Camera3d.transform.up;
			_rTransform.forward = _rTransform.position - Camera3d.transform.position;
		}
	}
}
