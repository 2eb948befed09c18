/*
 * Copies the colors of the chosen color scheme into the required Selectable. Normal comes from
 * normalColor, highlighted and pressed both use hoverColor, and disabled uses passiveColor. The
 * colors are applied in Start and, in the editor, on every OnValidate.
 */
namespace ui5 {
	using UnityEngine;
	using UnityEngine.UI;
	using ui;

	[RequireComponent(typeof(Selectable))]
	public sealed class SelectableSchemeController: SchemeControllerBase {
		private Selectable holder;

		private void Awake() {
			Initialize();
		}

		private void Start() {
			UpdateScheme();
		}

		private void Initialize() {
			this.holder = GetComponent<Selectable>();
		}

		private void OnValidate() {
			if (holder == null) {
				Initialize();
			}
			UpdateScheme();
		}

		private void UpdateScheme() {
			if (this.holder == null) return;
			// A scheme that is not in the dictionary leaves the current colors unchanged.
			if (colorSchemes.TryGetValue(this.colorScheme, out ColorSchemeData data)) {
				// ColorBlock is a struct, so it is copied, edited and assigned back. Editing
				// holder.colors directly would not change the Selectable.
				var colors = holder.colors;
				colors.normalColor = data.background.normalColor;
				colors.highlightedColor = data.background.hoverColor;
				colors.pressedColor = data.background.hoverColor;
				colors.disabledColor = data.background.passiveColor;
				holder.colors = colors;
			}
		}

	}
}
