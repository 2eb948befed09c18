/*
 * Maps a single markup shape's text, stroke, fill, opacity and arrow settings straight onto its
 * innerData, and stores the user's last-used style in PlayerPrefs. Each key is built from the
 * subclass's SavePropsKey, a version suffix and the property name, so every shape type keeps its
 * own saved style. Text size and stroke thickness are saved in points, by multiplying by
 * widthPoints, and divided by it again on load, so the stored values do not depend on the current
 * width. LoadProps first sets defaults and then overrides each property that has a saved value.
 */
using aux;
using iGUI;
using issue;
using UnityEngine;
using vim;
using static aux.MarkupHelper;
using Color = UnityEngine.Color;

namespace markup.create
{
	public abstract class SingleEditableMarkupShape<DATA> : EditableMarkupShapeBase<DATA>
		where DATA : SingleShapeData
	{
		/// <summary>
		/// Part of every prefs key. Changing it leaves values saved under the old keys unread, so
		/// LoadProps falls back to defaults.
		/// </summary>
		const string version = "31";
		/// <summary>
		/// Key prefix supplied by each subclass. Two shape types with different prefixes never read
		/// each other's saved style.
		/// </summary>
		protected abstract string SavePropsKey { get; }

		protected SingleEditableMarkupShape(DATA data, IUIData uidata)
			 : base(data, uidata)
		{
		}

		public override bool Movable => innerData.Movable;
		public override bool CanEditText => innerData.CanEditText;
		protected float lineThreshold => innerData.lineThreshold;
		public override string text
		{
			get => innerData.text;
			set => innerData.text = value;
		}
		public Color textColor => innerData.textColor;
		public override ColorTypeEnum eTextColor
		{
			get => innerData.eTextColor;
			set => innerData.eTextColor = value;
		}
		public override float textSize
		{
			get => innerData.textSize;
			set => innerData.textSize = value;
		}

		public override TextAlignmentEnum textAlignment
		{
			get => innerData.textAlignment;
			set => innerData.textAlignment = value;
		}

		public override float strokeThickness
		{
			get => innerData.strokeThickness;
			set => innerData.strokeThickness = value;
		}
		public override Color strokeColor => innerData.strokeColor;
		public override ColorTypeEnum eStrokeColor
		{
			get => innerData.eStrokeColor;
			set => innerData.eStrokeColor = value;
		}
		public override LineTypeEnum eStrokeType
		{
			get => innerData.eStrokeType;
			set => innerData.eStrokeType = value;
		}
		public override Color fillColor => innerData.fillColor;
		public override ColorTypeEnum eFillColor
		{
			get => innerData.eFillColor;
			set => innerData.eFillColor = value;
		}
		public override float opacity => innerData.opacity;
		public override OpacityTypeEnum eOpacity
		{
			get => innerData.eOpacity;
			set => innerData.eOpacity = value;
		}
		public override float arrowSize
		{
			get => innerData.arrowSize;
			set => innerData.arrowSize = value;
		}
		public override ArrowheadTypeEnum eArrowStart
		{
			get => innerData.eArrowStart;
			set => innerData.eArrowStart = value;
		}
		public override ArrowheadTypeEnum eArrowEnd
		{
			get => innerData.eArrowEnd;
			set => innerData.eArrowEnd = value;
		}

		/// <summary>
		/// A single shape is not a pin, so callers get null here.
		/// </summary>
		public override IPinMarkup As2DPin()
		{
			return null;
		}

		/// <summary>
		/// There is never a callout border here. Assignments are silently ignored.
		/// </summary>
		public override bool hasCalloutBorder { get => false; set { } }

		protected string VersionSavePropsKey => SavePropsKey + version;

		/// <summary>
		/// For a prefix "X" this key is "X31eTextColor". The other keys follow the same pattern.
		/// </summary>
		string keyTextColor => VersionSavePropsKey + nameof(eTextColor);
		string keyTextSize => VersionSavePropsKey + nameof(textSize);
		string keyTextAlignment => VersionSavePropsKey + nameof(textAlignment);
		string keyStrokeThickness => VersionSavePropsKey + nameof(strokeThickness);
		string keyStrokeColor => VersionSavePropsKey + nameof(eStrokeColor);
		string keyStrokeType => VersionSavePropsKey + nameof(eStrokeType);
		string keyFillColor => VersionSavePropsKey + nameof(eFillColor);
		string keyOpacity => VersionSavePropsKey + nameof(eOpacity);
		string keyArrowSize => VersionSavePropsKey + nameof(arrowSize);
		string keyArrowStart => VersionSavePropsKey + nameof(eArrowStart);
		string keyArrowEnd => VersionSavePropsKey + nameof(eArrowEnd);

		public override void SaveProps()
		{
			PlayerPrefs.SetInt(keyTextColor, (int)eTextColor);
			// Stored as points: for example, a textSize of 0.02 with widthPoints 700 saves 14.
			PlayerPrefs.SetFloat(keyTextSize, textSize * widthPoints);
			PlayerPrefs.SetInt(keyTextAlignment, (int)textAlignment);

			PlayerPrefs.SetFloat(keyStrokeThickness, strokeThickness * widthPoints);
			PlayerPrefs.SetInt(keyStrokeColor, (int)eStrokeColor);
			PlayerPrefs.SetInt(keyStrokeType, (int)eStrokeType);

			PlayerPrefs.SetInt(keyFillColor, (int)eFillColor);
			PlayerPrefs.SetInt(keyOpacity, (int)eOpacity);
			// Unlike the text size and stroke thickness, the arrow size is saved unscaled.
			PlayerPrefs.SetFloat(keyArrowSize, arrowSize);
			PlayerPrefs.SetInt(keyArrowStart, (int)eArrowStart);
			PlayerPrefs.SetInt(keyArrowEnd, (int)eArrowEnd);
        }
		public override void LoadProps()
		{
			// Defaults for when nothing is saved. With widthPoints 700, textSize becomes 14/700 =
			// 0.02 and strokeThickness becomes 0.02/7 ≈ 0.00286.
			var sizePoints = 14f;
			textSize = sizePoints / widthPoints;
			// The default stroke is worked out from the default text size, before any saved text
			// size is read. A saved text size therefore does not change the default stroke.
			strokeThickness = textSize / 7f;
			// -1 marks a missing key. Only a positive stored value replaces the default, so 0 also
			// keeps the default.
			var keytextSize = PlayerPrefs.GetFloat(keyTextSize, -1);
			if (keytextSize > 0)
			{
				textSize = keytextSize / widthPoints;
			}

			// When a key is missing, the property's current value is used as the fallback, so that
			// property stays unchanged.
			eTextColor = MarkupHelper.Convert2ColorEnum(PlayerPrefs.GetInt(keyTextColor, (int)this.eTextColor), ColorTypeEnum.Red);
			textAlignment = Convert2AlignmentEnum(PlayerPrefs.GetInt(keyTextAlignment, (int)this.textAlignment));

			var keystrokeThickness = PlayerPrefs.GetFloat(keyStrokeThickness, -1);
			if (keystrokeThickness > 0)
			{
				strokeThickness = keystrokeThickness / widthPoints;
			}

			eStrokeColor = MarkupHelper.Convert2ColorEnum(PlayerPrefs.GetInt(keyStrokeColor, (int)this.eStrokeColor), ColorTypeEnum.Red);
			eStrokeType = Convert2StrokeEnum(PlayerPrefs.GetInt(keyStrokeType, (int)this.eStrokeType));

			eFillColor = MarkupHelper.Convert2ColorEnum(PlayerPrefs.GetInt(keyFillColor, (int)this.eFillColor), ColorTypeEnum.Red);

			eOpacity = Convert2OpacityEnumFromInt(PlayerPrefs.GetInt(keyOpacity, (int)this.eOpacity));
			// Read back as a raw float, the same way SaveProps wrote it.
			arrowSize = PlayerPrefs.GetFloat(keyArrowSize, this.arrowSize);
			eArrowStart = Convert2ArrowEnum(PlayerPrefs.GetInt(keyArrowStart, (int)this.eArrowStart));
			eArrowEnd = Convert2ArrowEnum(PlayerPrefs.GetInt(keyArrowEnd, (int)this.eArrowEnd));
		}
	}
}
