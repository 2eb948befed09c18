/*
 * Stamp markup that is also its own 2D pin. Moving, positioning, the pin colour, size and
 * visibility, and the mass centre all go through innerData. Selection is drawn as outline lines,
 * one per polygon vertex. They are spawned on the first draw after a release, repositioned along
 * the polygon edges on each later change, and recycled when the selection is released. The stamp
 * has no handles and no editable text, and it saves nothing to prefs. Its style properties are
 * plain local values or fixed constants and are not linked to innerData.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;
using System.Linq;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
	public class StampEditableShape : EditableMarkupShapeBase<StampShapeData>, IPinMarkup
	{
		/// <summary>
		/// Filled by DrawSelection when empty and emptied by ReleaseSelection. Its count matches
		/// the polygon's vcount at the time of spawning.
		/// </summary>
		public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
		public StampEditableShape(StampShapeData shape, IUIData data)
			: base(shape, data)
		{
		}

		/// <summary>
		/// This shape reports no statistics event.
		/// </summary>
		public override StatActionType? StatisticsEvent => null;

		/// <summary>
		/// Position snapshot made by GetCurrentPositionData and applied again by
		/// SetPositionFromData.
		/// </summary>
		public class PositionData : IPositionData
		{
			public Vector2 pos;
			public PositionData(Vector2 pos)
			{
				this.pos = pos;
			}
		}

		public bool isStampPin => true;
		public override bool CanEditText => false;
		public override bool Movable => true;

		public override IPinMarkup As2DPin()
		{
			return this;
		}
		public override bool hasCalloutBorder { get => false; set { } }
		public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
		{
			inspectors.HandleShowStampPin(this, openData);
		}

		/// <summary>
		/// Does nothing, because InnerGetHandlesCount returns 0 and there are no handles to drag.
		/// </summary>
		public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
		{

		}

		public override void Move(Vector2 offset)
		{
			innerData.Move(offset);
		}

		public ColorTypeEnum PinColor { get => innerData.PinColor; set => innerData.PinColor = value; }

		public float PinSize { get => innerData.PinSize; set => innerData.PinSize = value; }
		public bool PinVisible { get => innerData.Visible; set => innerData.Visible = value; }

		public Vector2 PinPosition => innerData.Position;

		public override void DrawSelection()
		{
			// Redraws only when the selection has changed. Clearing the flag first means later
			// calls do nothing until the next change.
			if (!selectionChanged)
			{
				return;
			}
			selectionChanged = false;
			var polygon = innerData.polygon;
			// Lines are spawned only when the list is empty, and refreshRect is set then, so the
			// layout is recalculated for the new lines.
			if (!spawnedLines.Any())
			{
				for (var i = 0; i < polygon.vcount; i++)
				{
					var line = uidata.SpawnLine();
					spawnedLines.Add(line);
				}
				refreshRect = true;
			}
			// Runs on every changed draw, so a moved stamp's outline follows its polygon.
			PositionLines(polygon.edges, spawnedLines);
			if (isHandlesVisible)
			{
				RedrawHandles();
			}
		}

		protected override void ReleaseSelection()
		{
			base.ReleaseSelection();
			// RecycleItems recycles the spawned lines and clears the list, so the next
			// DrawSelection spawns new ones.
			this.RecycleItems(spawnedLines);
		}

		public override Vector2 GetHandlePosition(HandleIndex handleIndex)
		{
			return Vector2.zero;
		}

		public override Vector2 GetMassCenter()
		{
			return innerData.GetMassCenter();
		}

		public override void LoadProps()
		{

		}
		public override void SaveProps()
		{

		}

		protected override IPositionData GetCurrentPositionData()
		{
			return new PositionData(innerData.Position);
		}

		public override void SetPositionFromData(IPositionData pData)
		{
			// Any other IPositionData type is ignored and the position stays as it is.
			if (pData is PositionData posData)
			{
				innerData.SetPosition(posData.pos);
			}
		}

		protected override int InnerGetHandlesCount()
		{
			return 0;
		}

		/// <summary>
		/// Style properties are kept on this object only, not in innerData. The values below are
		/// fixed: no colour, default(Color) with all channels 0, and full opacity of 1.
		/// </summary>
		public override string text { get; set; }

		public override ColorTypeEnum eTextColor { get; set; }
		public override float textSize { get; set; }
		public override TextAlignmentEnum textAlignment { get; set; }

		public override float strokeThickness { get; set; }
		public override Color strokeColor => default(Color);

		public override ColorTypeEnum eStrokeColor { get; set; }

		public override LineTypeEnum eStrokeType { get; set; }

		public override Color fillColor => default(Color);

		public override ColorTypeEnum eFillColor { get; set; }

		public override float opacity => 1;

		public override OpacityTypeEnum eOpacity { get; set; }

		public override float arrowSize { get; set; }

		public override ArrowheadTypeEnum eArrowStart { get; set; }
		public override ArrowheadTypeEnum eArrowEnd { get; set; }
	}
}
