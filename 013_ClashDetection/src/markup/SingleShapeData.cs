/*
 * Holds the shared style state of a single-part vector markup shape (text, stroke, fill and
 * arrowheads) and turns it into render data and into the vim markup format. The constructor copies
 * the style from an optional raw markup. Every style setter raises renderShapeChanged, which in
 * turn raises selectionChanged, so a drawer can poll these flags to know when to rebuild the
 * shape. Subclasses supply hit testing, bounds, the per-shape render data and the vim conversion.
 * GetRenderData wraps the single UpdateRenderData result in a one-element list, matching
 * partsCount of 1, and the In-suffixed methods pass this object to a MarkupsViewDecorator.
 */
using System.Collections.Generic;
using UnityEngine;
using GalnotroNs;

namespace markup
{
	public abstract class SingleShapeData : IDrawbleMarkup, IVectorMarkupDrawablePart
	{
		/// <summary>
		/// Hit tolerance in image pixels; lineThreshold divides it by imgSize.x so it is in the
		/// same normalized units as strokeThickness.
		/// </summary>
		private float _lineThreshold = 6f;
		protected bool _renderShape = true;
		/// <summary>
		/// Starts true so a newly built shape is rendered on its first pass.
		/// </summary>
		public bool _renderShapeChanged = true;
		private string _text = string.Empty;
		private ColorTypeEnum _eTextColor = ColorTypeEnum.Red;
		private float _textSize;
		private TextAlignmentEnum _textAlignment;
		private float _strokeThickness = 0.001f;
		private ColorTypeEnum _eStrokeColor = ColorTypeEnum.Red;
		private LineTypeEnum _eStrokeType = LineTypeEnum.Type1;
		private ColorTypeEnum _eFillColor;
		private OpacityTypeEnum _eOpacity;
		private float _arrowSize = 1f;
		private ArrowheadTypeEnum _eArrowStart;
		private ArrowheadTypeEnum _eArrowEnd = ArrowheadTypeEnum.Type2;
		private TextStyleEnum _eTextStyle;

		protected abstract bool IsClickedInternal(Vector2 pos);
		protected abstract vim.Marker.Markup Convert2Vim();
		public abstract void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data);
		public abstract Rect GetBounds();

		public float lineThreshold
		{
			// For example, strokeThickness 0.002 and imgSize.x 600 give 0.001 + 6/600 = 0.011.
			// imgSize stays (0,0) until ChangeImageSize runs, so that must be called before hit
			// testing.
			get { return strokeThickness * 0.5f + _lineThreshold / imgSize.x; }
		}

		/// <summary>
		/// Taken from the shared counter in MarkupHelper, so each new shape gets a distinct value
		/// unless SetIdFromOtherShape overwrites it.
		/// </summary>
		public int Id { get; private set; }

		public void SetIdFromOtherShape(int Id)
		{
			// Copies the given Id without advancing the shared counter, so two shapes can end up
			// with the same Id.
			this.Id = Id;
		}

		public bool UpdateRenderShape
		{
			get { return _renderShape; }
			set
			{
				// Only a real change flags a re-render, so repeated assignments of the same value
				// cost nothing.
				if (_renderShape == value)
					return;
				_renderShape = value;
				renderShapeChanged = true;
			}
		}

		public bool renderShapeChanged
		{
			get { return _renderShapeChanged; }
			set
			{
				_renderShapeChanged = value;
				// Setting the flag to true also marks the selection as changed. Setting it to
				// false leaves selectionChanged untouched, so the two flags are cleared
				// separately.
				if (value)
					selectionChanged = true;
			}
		}

		public bool selectionChanged { get; set; }

		public bool Movable { get; private set; }

		public bool CanEditText { get; private set; }

		public Vector2 imgSize { get; private set; }

		public void SetCanEditText(bool value)
		{
			CanEditText = value;
		}

		public void SetMovable(bool value)
		{
			Movable = value;
		}

		public SingleShapeData(RawVimMarkupData raw = null)
		{
			// Post-increment: this shape takes the current counter value, and the next shape gets
			// one more.
			Id = aux.MarkupHelper.lastMarkupId++;
			vim.Marker.Markup vimMarkup = raw != null ? raw.vimMarkup : null;
			if (raw != null)
			{
				CanEditText = raw.textEditable;
				Movable = raw.lineMoveable;
			}
			else
			{
				CanEditText = true;
				Movable = true;
			}

			// Without vim data, the field initializers stay in force: red text and stroke, stroke
			// type Type1, end arrow Type2, thickness 0.001.
			if (vimMarkup == null)
				return;

			// The values go through the public setters, so each assignment also raises
			// renderShapeChanged. Any missing section keeps its field defaults.
			var textData = vimMarkup.text_data;
			if (textData != null)
			{
				text = textData.text;
				textAlignment = aux.MarkupHelper.Convert2AlignmentEnum(textData.alignment);
				textSize = textData.size;
				eTextColor = aux.MarkupHelper.Convert2ColorEnum(textData.color, ColorTypeEnum.Red);
			}

			var stroke = vimMarkup.stroke;
			if (stroke != null)
			{
				eStrokeType = aux.MarkupHelper.Convert2StrokeEnum(stroke.type);
				eStrokeColor = aux.MarkupHelper.Convert2ColorEnum(stroke.color, ColorTypeEnum.Red);
				strokeThickness = stroke.thickness;
			}

			var arrow = vimMarkup.arrow;
			if (arrow != null)
			{
				arrowSize = arrow.size;
				eArrowStart = aux.MarkupHelper.Convert2ArrowEnum(arrow.startType);
				eArrowEnd = aux.MarkupHelper.Convert2ArrowEnum(arrow.endType);
			}

			var fill = vimMarkup.fill;
			if (fill != null)
			{
				eFillColor = aux.MarkupHelper.Convert2ColorEnum(fill.color, ColorTypeEnum.Red);
				eOpacity = aux.MarkupHelper.Convert2OpacityEnum(fill.opacity);
			}
		}

		public virtual void OnBeforeRender()
		{
		}

		public virtual void ClearView()
		{
		}

		public virtual void RefreshWithTextExtents(float tWidth, float tHeight)
		{
		}

		public bool IsClicked(Vector2 pos)
		{
			return IsClickedInternal(pos);
		}

		public virtual void ChangeImageSize(Vector2 size)
		{
			// Raises only selectionChanged, not renderShapeChanged, because the style itself has
			// not changed.
			imgSize = size;
			selectionChanged = true;
		}

		public virtual bool IsTextElement()
		{
			return false;
		}

		public string text
		{
			get { return _text; }
			set
			{
				if (_text == value)
					return;
				// A null value is stored as an empty string. Because null differs from the current
				// string, setting null still raises the change flag even when the text is already
				// empty.
				_text = value ?? string.Empty;
				renderShapeChanged = true;
			}
		}

		public Color textColor
		{
			get { return ColorsDef.ConvertToColor(_eTextColor); }
		}

		public ColorTypeEnum eTextColor
		{
			get { return _eTextColor; }
			set
			{
				if (_eTextColor == value)
					return;
				_eTextColor = value;
				renderShapeChanged = true;
			}
		}

		public float textSize
		{
			get { return _textSize; }
			set
			{
				// Unlike text, colours and alignment, this setter and the ones below flag a change
				// even when the new value equals the old one.
				_textSize = value;
				renderShapeChanged = true;
			}
		}

		public TextAlignmentEnum textAlignment
		{
			get { return _textAlignment; }
			set
			{
				if (_textAlignment == value)
					return;
				_textAlignment = value;
				renderShapeChanged = true;
			}
		}

		public float strokeThickness
		{
			get { return _strokeThickness; }
			set
			{
				_strokeThickness = value;
				renderShapeChanged = true;
			}
		}

		public Color strokeColor
		{
			get { return ColorsDef.ConvertToColor(_eStrokeColor); }
		}

		public ColorTypeEnum eStrokeColor
		{
			get { return _eStrokeColor; }
			set
			{
				if (_eStrokeColor == value)
					return;
				_eStrokeColor = value;
				renderShapeChanged = true;
			}
		}

		public LineTypeEnum eStrokeType
		{
			get { return _eStrokeType; }
			set
			{
				_eStrokeType = value;
				renderShapeChanged = true;
			}
		}

		public Color fillColor
		{
			get { return ColorsDef.ConvertToColor(_eFillColor); }
		}

		public ColorTypeEnum eFillColor
		{
			get { return _eFillColor; }
			set
			{
				_eFillColor = value;
				renderShapeChanged = true;
			}
		}

		public float opacity
		{
			// The opacity enum is looked up in MarkupHelper.opacityValues to get its numeric
			// value.
			get { return aux.MarkupHelper.opacityValues[eOpacity]; }
		}

		public OpacityTypeEnum eOpacity
		{
			get { return _eOpacity; }
			set
			{
				_eOpacity = value;
				renderShapeChanged = true;
			}
		}

		public float arrowSize
		{
			get { return _arrowSize; }
			set
			{
				_arrowSize = value;
				renderShapeChanged = true;
			}
		}

		public ArrowheadTypeEnum eArrowStart
		{
			get { return _eArrowStart; }
			set
			{
				_eArrowStart = value;
				renderShapeChanged = true;
			}
		}

		public ArrowheadTypeEnum eArrowEnd
		{
			get { return _eArrowEnd; }
			set
			{
				_eArrowEnd = value;
				renderShapeChanged = true;
			}
		}

		public TextStyleEnum textStyle
		{
			get { return _eTextStyle; }
			set
			{
				_eTextStyle = value;
				renderShapeChanged = true;
			}
		}

		public virtual IRawData Convert2Raw()
		{
			// The subclass builds the vim markup. The edit and move flags are copied onto the raw
			// data so the constructor restores them when it reads that raw data back.
			RawVimMarkupData raw = aux.MarkupHelper.CreateRaw(Convert2Vim());
			raw.textEditable = CanEditText;
			raw.lineMoveable = Movable;
			return raw;
		}

		protected int FillColorBGRA()
		{
			return aux.MarkupHelper.FillColorBGRA(fillColor, opacity);
		}

		protected void FillStrokeData(ref VectorDocumentProcessor.MarkupData data)
		{
			// A None stroke is rendered fully transparent with type 0 but keeps its thickness.
			if (eStrokeType == LineTypeEnum.None)
			{
				data.strokeColor = aux.TypeHelper.ToIntBGRA(new Color(0f, 0f, 0f, 0f));
				data.strokeThinkness = strokeThickness;
				data.strokeType = 0;
				return;
			}
			data.strokeColor = aux.TypeHelper.ToIntBGRA(strokeColor);
			data.strokeThinkness = strokeThickness;
			// For other stroke types, the renderer's type index is the enum's integer value minus
			// one.
			data.strokeType = (int)eStrokeType - 1;
		}

		protected vim.Marker.MarkupStroke GetVimStroke()
		{
			// The vim format stores the raw enum integers, without the minus-one shift used for
			// rendering.
			return new vim.Marker.MarkupStroke((int)eStrokeColor, strokeThickness, (int)eStrokeType);
		}

		protected vim.Marker.MarkupFill GetVimFill()
		{
			return new vim.Marker.MarkupFill((int)eFillColor, opacity);
		}

		protected vim.Marker.MarkupText GetVimText()
		{
			return new vim.Marker.MarkupText(text, (int)eTextColor, textSize, aux.MarkupHelper.Convert2VimAlignmentEnum(textAlignment));
		}

		public int partsCount
		{
			get { return 1; }
		}

		public List<VectorDocumentProcessor.MarkupData> GetRenderData()
		{
			// A zeroed struct that the subclass fills in.
			var data = default(VectorDocumentProcessor.MarkupData);
			UpdateRenderData(ref data);
			return new List<VectorDocumentProcessor.MarkupData> { data };
		}

		public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
		{
			return mupView.UpdateMarkup(holder, this);
		}

		public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
		{
			return mupView.ChangeMarkupLayer(holder, this, layer);
		}

		public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
		{
			mupView.RemoveMarkup(holder, this);
		}

		public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
		{
			// Only text elements report themselves, so callers get null and can skip text-extent
			// work for other shapes.
			if (IsTextElement())
				return this;
			return null;
		}
	}
}
