/*
 * Ruler measurement backed by a single arrow markup with Type4 heads at both ends. Its two
 * vertices and its single edge are read from the arrow's position, and every move or reposition
 * goes straight to that arrow. The stroke colour is persisted in PlayerPrefs under a
 * ruler-specific key.
 */
using aux;
using markup;
using UnityEngine;
using GalnotroNs;

namespace Measurements2D
{
  public class LineMeasurementShape : MeasurementShape
  {
    private ArrowMarkupData arrowMP;

    public override string ShapeName
    {
      get
      {
        return UserText.Measurements_Ruler;
      }
    }

    public override UnityEngine.Vector2[] vertices
    {
      get
      {
        // A new array is built on each read, so editing the result changes nothing until it is
        // passed back through SetPosition.
        return new Vector2[] { arrowMP.position.p1, arrowMP.position.p2 };
      }
    }

    public override Edge[] edges
    {
      get
      {
        return new Edge[] { arrowMP.position };
      }
    }

    /// <summary>
    /// vertices must hold at least two points; only the first two are used.
    /// </summary>
    public LineMeasurementShape(float widthPoints, Vector2[] vertices, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, IUIData uidata) :
      base(widthPoints, mupView, calculator, uidata)
    {
      arrowMP = new ArrowMarkupData(vertices[0], vertices[1], null);
      arrowMP.eArrowStart = ArrowheadTypeEnum.Type4;
      arrowMP.eArrowEnd = ArrowheadTypeEnum.Type4;
      arrowMP.strokeThickness = strokeThickness;

      strokeShape = arrowMP;
      compositeShape.AddShape(arrowMP, MeasurementCompositeShape.ePartType.Line);

      SetPosition(vertices);
    }

    private string saveKey
    {
      get
      {
        return "Ruler";
      }
    }

    private string strokeColorSaveKey
    {
      get
      {
        return saveKey + "_strokeColor";
      }
    }

    public override void SaveProps()
    {
      PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
    }

    public override void LoadProps()
    {
      // Only the stroke colour is ever saved, so the one stored value (default 1) is applied to
      // stroke, text and fill colours alike.
      eStrokeColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
      eTextColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
      eFillColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
    }

    public override Vector2[] GetHelpersPosition()
    {
      return new Vector2[0];
    }

    protected override void InternalSetPosition(Vector2[] vertices)
    {
      arrowMP.SetPosition(vertices[0], vertices[1]);
      renderShapeChanged = true;
    }

    private Vector2 GetAreaTextPos()
    {
      return MarkupHelper.Math2d.GetMassCenter(vertices);
    }

    protected override bool IsBoundsClicked(Vector2 pos)
    {
      // A hit is any point within lineThreshold of the arrow's segment.
      return MarkupHelper.Math2d.IsPointNearLine(arrowMP.position, pos, lineThreshold);
    }

    protected override void InternalMove(Vector2 offset)
    {
      arrowMP.SetPosition(arrowMP.position.p1 + offset, arrowMP.position.p2 + offset);
    }

    protected override int GetCountOfAdditionalTexts()
    {
      return 0;
    }

    public override IRawData GetLineRawData()
    {
      arrowMP.SetMovable(false);

      return arrowMP.Convert2Raw();
    }
  }
}
