/*
 * A pop-up panel that lists documents as toggleable named rows, keeps one of them selected, and
 * shows a preview image of the selected document's sheet. Refresh rebuilds the rows from the given
 * wrappers, wires each row's clicks to selection, refilters them and preselects the matching row.
 * The list builder and the name filter both work on the same items list. A double click or the
 * select button calls Done, which hides the panel and passes the choice to the callback given to
 * Refresh. Hiding the panel, whether by an outside click or otherwise, clears the rows and
 * releases the preview.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ralveto;

namespace ui6 {
	public class SelectDocumentPanel6 : MonoBehaviour {
		public class Model : ToggleNamePresenter<SheetFilterWarapper> {
			public Model(IViewToggleNameable prefab, SheetFilterWarapper data, bool selected) : base(prefab, data, selected) { }
		}

		//## Component's variables
		[SerializeField] Canvas canvas;
		[SerializeField] Image img;
		[SerializeField] GameObject progressIndicator;
		[SerializeField] ExternalClick5 externalClick;
		[SerializeField] Button selectBtn;
		[SerializeField] SelectDocumentElementView6 prefab;
		[SerializeField] ReusableItemController6 listBuilder;
		[SerializeField] SimpleFilterViewImpl5 filterInput;
		//## build UI
		[NonSerialized] List<Model> items = new List<Model>();
		FilterListByNames<Model> filter;
		//## select
		ToggleHolder<Model> selected = new ToggleHolder<Model>();
		//##
		Action<SheetFilterWarapper> OnFinalChoise;
		/// <summary>
		/// Generation number for preview loads, changed only by Unload.
		/// </summary>
		int previewRequest;
		public Action<bool> OnVisibilityChanged;
		public bool Visible {
			get {
				return this.canvas.enabled;
			}

			set {
				this.canvas.enabled = value;

				this.listBuilder.IsActive = value;

				this.externalClick.enabled = value;

				if (!value) this.Clear();

				if (this.OnVisibilityChanged != null) this.OnVisibilityChanged(this.Visible);
			}
		}

		// #### MonoBehaviour

		void Awake() {
			externalClick.enabled = false;

			#region prepare reusable list builder
			prefab.GAME_OBJ.CreatePool(10);
			listBuilder.LinkList(new DrawableElementsHolder<Model>(items));
			filter = new FilterListByNames<Model>(items, filterInput);
			filter.OnFilterInputChanged += () => {
				listBuilder.SetDirty();
			};
			#endregion

			#region register callbacks
			selectBtn.onClick.AddListener(Done);
			externalClick.OnExternalClick += () => Visible = false;
			#endregion
		}

		public void Refresh(List<SheetFilterWarapper> names, SheetFilterWarapper toSelect, Action<SheetFilterWarapper> onSelected) {
			Clear();
			OnFinalChoise = onSelected;


			foreach (var it in names) {
				var newitem = new Model(prefab, it, false);
				newitem.OnClick += () => HandleClick(newitem, false);
				newitem.OnDoubleClick += () => HandleClick(newitem, true);
				items.Add(newitem);
			}
			filter.RefilterAllItems();
			var toHighlight = items.Find(it => it.data == toSelect);
			if (toHighlight != null) {
				SelectModel(toHighlight);
			}
			else {
				// With no match, SelectModel is still called with null so the ToggleHolder drops
				// any earlier selection.
				SelectModel(null);
			}
			
			listBuilder.SetDirty();
		}

		void SelectModel(Model model) {
			if (selected.Set(model)) {//new selected item
				if (selected.current != null) {
					ShowPreview(selected.current.data.sheet);
				}
			}
		}

		void HandleClick(Model model, bool doubleClick) {
			SelectModel(model);
			if (doubleClick) {
				Done();
			}
		}

		#region lifecycle
		void Clear() {
			Unload();

			listBuilder.Release();
			items.Clear();
			filterInput.Clear();
		}

		void Done() {
			// Does nothing without a selection or a callback. Setting Visible to false clears the
			// items but leaves the selected model untouched, so its data can still be passed on.
			if (selected.current != null && OnFinalChoise != null) {
				Visible = false;
				OnFinalChoise(selected.current.data);
			}
		}
		#endregion

		#region preview
		void ShowPreview(Project.Document document) {
			Unload();
			if (progressIndicator != null) {
				progressIndicator.SetActive(true);
			}
			var request = previewRequest;
			// The request number captured here is compared when the image arrives. A texture for
			// an older request is handed back with UnUse rather than displayed.
			document.Body.CreateImage(true, t => { if (request == previewRequest) OnTextureLoaded(t); else t?.UnUse(); });
		}

		void OnTextureLoaded(Texture t) {
			if (progressIndicator != null) {
				progressIndicator.SetActive(false);
			}
			TextureCache.RefreshOverrideSprite(img, t);
		}

		void Unload() {
			previewRequest++;
			TextureCache.UnuseOverrideSpriteTexture(img);
		}
		#endregion
	}
}
