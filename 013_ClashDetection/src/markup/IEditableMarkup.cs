using UnityEngine;
using static VectorDocumentProcessor;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
	/// <summary>
	/// Full editable markup: position persistence, text, stroke, fill, and arrow properties.
	/// </summary>
	public interface IEditableMarkup : IDraggableAndSelectableMarkup
	{
		/// <summary>
		/// Null when the markup has no statistics event.
		/// </summary>
		StatActionType? StatisticsEvent { get; }
		/// <summary>
		/// This markup as a 2D pin. Probably null when it is not a pin.
		/// </summary>
		IPinMarkup As2DPin();
		bool CanEditText { get; }

		/// <summary>
		/// Set this to request recomputation of the bounds on the next update.
		/// </summary>
		bool refreshRect { get; set; }
		
		/// <summary>
		/// The position at the last SavePositionData and the current one; null without a saved position.
		/// </summary>
		MarkupChangePositionData GetChangePositionData();
		void SetPositionFromData(IPositionData pData);

		/// <summary>
		/// Save props to lastProps. Usually it is a parameters of construction of DataUI (*DataUI, where * could be Arrow, Text, Pin, Circle etc)
		/// </summary>
		void SaveProps();

		/// <summary>
		/// load props from lastProps.
		/// </summary>
		void LoadProps();

		bool IsClickedOnText(Vector2 pos);
		/// <summary>
		/// Center used as the rotation pivot.
		/// </summary>
		Vector2 GetMassCenter();
		bool IsShift();
		Vector2 GetHandlePosition(HandleIndex handleIndex);
		int GetRotateHandleIndex();
		/// <summary>
		/// With dummyInspector set, the inspector is shown without editing the real markup.
		/// </summary>
		void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData);
		
		#region thickness stuff

		/// <summary>
		/// Range in which the thickness is edited.
		/// </summary>
		float minThickness { get; }
		float maxThickness { get; }
		/// <summary>
		/// Factor that converts thickness to the integer shown in the inspector.
		/// </summary>
		float thiknessToInt { get; }

		#endregion
		
		#region textness

		/// <returns>new textSize</returns>
		float ChangeTextSize(float curSize, float speed, float time);
		/// <summary>
		/// Converts markup-relative coordinates to GUI coordinates.
		/// </summary>
		Vector2 relative2gui(Vector2 relative);
		string text { get; set; }
		ColorTypeEnum eTextColor { get; set; }
		float textSize { get; set; }
		TextAlignmentEnum textAlignment { get; set; }
		float minTextSize { get; }
		float maxTextSize { get; }
		/// <summary>
		/// Factor that converts text size to the integer shown in the inspector.
		/// </summary>
		float textSizeToInt { get; }
		
		#endregion

		float strokeThickness { get; set; }
		/// <summary>
		/// Resolved from eStrokeColor. Set the enum, not the Color.
		/// </summary>
		Color strokeColor { get; }
		ColorTypeEnum eStrokeColor { get; set; }
		LineTypeEnum eStrokeType { get; set; }
		/// <summary>
		/// Resolved from eFillColor.
		/// </summary>
		Color fillColor { get; }
		ColorTypeEnum eFillColor { get; set; }
		/// <summary>
		/// Resolved from eOpacity.
		/// </summary>
		float opacity { get; }
		OpacityTypeEnum eOpacity { get; set; }
		float arrowSize { get; set; }
		ArrowheadTypeEnum eArrowStart { get; set; }
		ArrowheadTypeEnum eArrowEnd { get; set; }
		bool hasCalloutBorder { get; set; }
	}
}
