/*
 * Provides drawers that lay a markup texture over a sheet view, in an iGUI flavour and a Unity UI
 * flavour, each built on InnerMarkupsDrawer. The iGUI drawer sizes its image from the texture and
 * marks its rect for refresh whenever markups are repopulated or removed. Its WithUI subclass
 * keeps an iGUI container matching the image rect. The Unity UI drawer sets a sprite, and
 * MarkupShapeDrawer5 adds a shape-to-issue map so that a click on a drawn shape can be traced back
 * to its issue marker.
 */
using System;
using iGUI;
using static ObjectPool;
using UnityEngine;
using System.Collections.Generic;
using ui.common;
using aux;

namespace markup
{
	public abstract class MarkupShapeDrawer<T> : InnerMarkupsDrawer<T>, IMarkupMouseTransformer where T : class, IDrawbleMarkup
	{
		[SerializeField] private Element img;

		[System.NonSerialized] protected bool doRefreshRect = false;

		public override void Refresh(Action populate, IVectorTexureView sheetDrawer, Rect? rect)
		{
			base.Refresh(populate, sheetDrawer, rect);
			doRefreshRect = true;
		}

		protected override void SetTexture(Texture2D texture)
		{
			img.Image = texture;
			if (img.Image != null)
			{
				// Texture pixels are divided by the viewport scale, so a 2048x1024 texture at
				// scale 2 is laid out as 1024x512 at the origin.
				var scale = VectorDocumentProcessor.Instance.UiViewportScale;
				float width = (float)(texture.width) / scale;
				float height = (float)(texture.height) / scale;
				img.setPositionAndSize(new Rect(0, 0, width, height));
			}
		}

		public override bool Visible
		{
			get { return base.Visible; }
			set
			{
				base.Visible = value;
				img.setEnabled(value);
			}
		}

		public void SetMarkupsOpacity(float alpha = 1)
		{
			img.setOpacity(alpha);
        }

        protected override void RemoveMarkupAt(int index)
        {
			base.RemoveMarkupAt(index);
			doRefreshRect = true;
        }
    }

	public class MarkupShapeDrawer5 : MarkupShapeDrawer5Base<IDrawbleMarkup>, IHasClickableIssueMarkups
	{
		/// <summary>
		/// Filled while populating; a shape missing from this map is not reported as an issue.
		/// </summary>
		private Dictionary<IDrawbleMarkup, MarkerComponent> shape2issue = new Dictionary<IDrawbleMarkup, MarkerComponent>();

		public void Show(List<IssueAndMarkups> issueAndMarkups, IVectorTexureView vectorView, Rect rect)
		{
			// The population is handed to Refresh as a callback rather than run here; a null list
			// populates nothing.
			Action populate = () =>
			{
				if (issueAndMarkups == null)
				{
					issueAndMarkups = new List<IssueAndMarkups>();
				}
				foreach (var issue in issueAndMarkups)
				{
					foreach (var rawShape in issue.rawMarkups)
					{
						var shape = rawShape.GetDrawbleMarkup();
						if (shape != null)
						{
							// Each shape is sized to the target rect before it is added.
							shape.ChangeImageSize(rect.size);
							shape2issue[shape] = issue.marker;
							AddMarkup(shape);
						}
					}
				}
			};
			Refresh(populate, vectorView, rect);
		}

		public MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
		{
			var shape = IsMouseOverMarkup(mouse);
			if (shape != null)
			{
				MarkerComponent issue;
				if (shape2issue.TryGetValue(shape, out issue))
				{
					return issue;
				}
			}
			return null;
		}

		public override void Clear()
		{
			// The map is emptied along with the drawn markups, so no removed shape still resolves
			// to an issue.
			shape2issue.Clear();
			base.Clear();
		}
	}

	public class MarkupShapeDrawer5Base<T> : InnerMarkupsDrawer<T>, IMarkupMouseTransformer where T : class, IDrawbleMarkup
	{
		[SerializeField] private GameObject container;
		[SerializeField] protected UnityEngine.UI.Image img;

		protected override void SetTexture(Texture2D texture)
		{
			img.sprite = TextureHelper.CreateSprite(texture);
		}

		public override bool Visible
		{
			get { return base.Visible; }
			set
			{
				base.Visible = value;
				container.SetActive(value);
                img.gameObject.SetActive(value);
			}
		}

		public void SetMarkupsOpacity(float alpha = 1)
		{
			// Opacity is applied as the image's alpha over a white tint, which leaves the texture
			// colours unchanged.
			img.color = new Color(1, 1, 1, alpha);
		}
	}

	public abstract class MarkupShapeDrawerWithUI<T> : MarkupShapeDrawer<T> where T : class, IDrawbleMarkup
    {
        [SerializeField] protected iGUIContainer markupsContainer;

		public override bool Visible
		{
			get { return base.Visible; }
			set
			{
				base.Visible = value;
				markupsContainer.setEnabled(value);
			}
		}

		protected void RefreshContainerRect()
		{
			markupsContainer.refreshRect();
		}

		protected override void HangleRectChanged(bool changedPosition, bool changedSize)
		{
			base.HangleRectChanged(changedPosition, changedSize);
			if (changedPosition)
			{
				var pos = currentImageRect.position;
				// The position is passed by reference, so the helper can adjust it before the
				// container is moved.
				iGUIHelper.CheckPositionForSmallVaules(ref pos);
				markupsContainer.setPosition(pos);
			}
			if (changedSize)
			{
				// Only the size follows the image; the container keeps its current position.
				markupsContainer.setPositionAndSize(
					new Rect(markupsContainer.positionAndSize.position, currentImageRect.size));
			}
		}
	}

	public class MarkupsShapeDrawer5WithUI<T> : MarkupShapeDrawer5Base<T> where T : class, IDrawbleMarkup
	{
        [SerializeField] private RectTransform markupsContainer;
		[SerializeField] private RectTransform markupsContainerLines;
        [SerializeField] private RectTransform markupsContainerHandles;
		[SerializeField] private UnityEngine.UI.Image linePrefab;
		[SerializeField] private MarkupHandle5 handlePrefab;
		[SerializeField] private UnityEngine.UI.Image snapPrefab;
        [SerializeField] private SnappingSheetHandle5 snappingSheetHandle;

		private MarkupUIData5 _auxData;

        /// <summary>
        /// Returns the single instance made in Awake, refreshed with the current width in points
        /// and image size, so it cannot be used before Awake has run.
        /// </summary>
        public IUIData GetAuxData()
        {
			_auxData.widthPoints = widthPoints;
            _auxData.imgSize = currentImageRect.size;
			return _auxData;
        }

		protected override void Awake()
		{
			base.Awake();
			_auxData = new MarkupUIData5(markupsContainerLines, linePrefab, markupsContainerHandles, handlePrefab, snapPrefab, snappingSheetHandle);
		}

		protected override void HangleRectChanged(bool changedPosition, bool changedSize)
		{
			base.HangleRectChanged(changedPosition, changedSize);
			// Position and size are both copied, whichever of them changed.
			markupsContainer.anchoredPosition = currentImageRect.position;
            markupsContainer.sizeDelta = currentImageRect.size;
		}

		protected float widthPoints = 1000f;
	}
}
