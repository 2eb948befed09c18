/*
 * Builds a vim.SViewPort description of a Revit view placed on a sheet, and resolves texture files
 * for the scene. SViewPortFactory.Create fills in phase data, then section far clipping or the
 * plan view range. It then gets a viewer transform and an inverse crop-box transform from
 * CreateBoundingBoxTransform. That inverse, scaled by one over the view scale, maps model points
 * into the sheet-space coordinates used for the link outlines that AddSheetLinks and
 * AddLevelSheetLinks append. The plan step must run before the transform is built, because it
 * advances the elevation offset that becomes the transform origin height. Textures prefers a .jpg
 * beside the resolved path and registers a TextureDesc in the current scene.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RevitToBeldelin
{
  /// <summary>
  /// Extension methods that each fill one part of an SViewPort; the link and crop-box methods
  /// divide by or store GetScale(view), which never returns 0.
  /// </summary>
  public static class SViewPortExtensions
  {
    /// <summary>
    /// Distance trimmed from each end of a section link line, applied after scaling to sheet space.
    /// </summary>
    private const double SectCorrection = 0.06932419423556431;
    /// <summary>
    /// Horizontal shift for level head link lines: added at the End0 end and subtracted at the End1
    /// end.
    /// </summary>
    private const double LevelCorrection = 0.125;

    /// <summary>
    /// For every reference viewer symbol in the view, resolves the view it refers to and picks a
    /// symbol type from that view's direction. It builds the outline segments in scaled coordinates
    /// and appends one SheetLink. An exception on one element is logged and only that element is
    /// skipped.
    /// </summary>
    public static void AddSheetLinks(this vim.SViewPort sViewPort, View view, Transform cbTransformInverse)
    {
      var refsCollector = new FilteredElementCollector(view.Document, view.Id).OfCategory(BuiltInCategory.OST_ReferenceViewerSymbol);
      var markersCollector = new FilteredElementCollector(view.Document, view.Id).OfClass(typeof(ElevationMarker));
      // Maps model points into the crop-box frame and divides by the scale; at scale 50 the factor
      // is 0.02, so a 10-unit offset becomes 0.2.
      var t = cbTransformInverse.ScaleBasisAndOrigin(1.0 / GetScale(view));
      foreach (var elem in refsCollector)
      {
        try
        {
          var type = view.Document.GetElement(elem.GetTypeId());

          var bb = elem.get_BoundingBox(view);
          var refViewParam = elem.get_Parameter(BuiltInParameter.REFERENCE_VIEWER_SHEETVIEW);
          var elevationSheetTypeParam = elem.get_Parameter(BuiltInParameter.VIEW_SHEET_VIEWPORT_LOCATION_PARAM);
          // A parameter value of 1 selects the alternate geometry in each branch below; a missing
          // parameter counts as false.
          bool isSectionSheetReferenceView = elevationSheetTypeParam?.AsInteger() == 1;

          // Without a bounding box or a target view parameter there is nothing to place.
          if ((bb == null || refViewParam == null)) continue;

          var border = new List<vim.Line2>();
          View refView = null;

          var refViewId = refViewParam.AsElementId();
          // A symbol pointing back at the view being exported is not turned into a link.
          if (refViewId == view.Id) continue;
          refView = view.Document.GetElement(refViewId) as View;
          if (refView == null) continue;
          var sheetNumber = elem.get_Parameter(BuiltInParameter.REFERENCE_VIEWER_SHEETNUMBER)?.AsString();
          var detailNumber = elem.get_Parameter(BuiltInParameter.REFERENCE_VIEWER_DETAILNUMBER)?.AsString();
          // Symbols with a missing number or the placeholder values "---" or "-" are not placed on
          // any sheet, so they are skipped.
          if (sheetNumber == null || sheetNumber == "---" || detailNumber == null || detailNumber == "-") continue;
          var boundingBox = refView.CropBox;

          // Target view direction in this view's crop-box frame; a Z near 0 means the target looks
          // along this view's plane. For example, Z = 0.005 passes the 0.01 test below.
          var refViewDirection = cbTransformInverse.OfVector(refView.ViewDirection);

          vim.SheetLink.SymbolType symbolType;
          if (Math.Abs(refViewDirection.Z) < 0.01) // ref view plan is orthogonal
          {
            // Looks for an elevation marker that holds the target view in any of its
            // MaximumViewCount slots.
            var markElement = markersCollector.FirstOrDefault(em =>
            {
              for (int i = 0; i < ((ElevationMarker)em).MaximumViewCount; ++i)
              {
                if (((ElevationMarker)em).GetViewId(i) == refViewId)
                  return true;
              }
              return false;
            });
            if (markElement != null) // ref view in elevation marker
            {
              symbolType = vim.SheetLink.SymbolType.Elevation;
              // Centre of the symbol's bounding box in model space.
              var facePos = bb.Max.Add(bb.Min) * 0.5;
              if (!isSectionSheetReferenceView)
              {
                // Produces a segment of length one in scaled units, starting at the symbol centre
                // and pointing along the target view direction.
                var facePt = t.OfPoint(facePos);
                var pt2 = facePt + refViewDirection;
                border.Add(new vim.Line2
                {
                  end0 = new vim.Vector2 { x = (float)facePt.X, y = (float)facePt.Y },
                  end1 = new vim.Vector2 { x = (float)pt2.X, y = (float)pt2.Y }
                });
              }
              else
              {
                // Vertical segment at the symbol centre's X, running from the symbol's Y to the Y
                // of the marker's centre.
                var pt1 = t.OfPoint(facePos);
                var markBb = markElement.get_BoundingBox(view);
                var pt2 = t.OfPoint(markBb.Max.Add(markBb.Min) * 0.5);

                border.Add(new vim.Line2
                {
                  end0 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt1.Y },
                  end1 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt2.Y }
                });
              }
            }
            else // ref view in section
            {
              symbolType = vim.SheetLink.SymbolType.SectionElevation;
              if (!isSectionSheetReferenceView)
              {
                var bczMin = bb.Min;
                var bczMax = bb.Max;

                var refViewOrigin = refView.Origin;
                var refDir = refView.RightDirection;
                var refViewDir = refView.ViewDirection;

                // When the right direction's X and Y have opposite signs, the Y values are
                // swapped. The box diagonal then runs from min X/max Y to max X/min Y, which
                // follows the section line instead of crossing it.
                if ((refDir.X < 0) ^ (refDir.Y < 0))
                {
                  var z = bczMin.Y;
                  bczMin = new XYZ(bczMin.X, bczMax.Y, bczMin.Z);
                  bczMax = new XYZ(bczMax.X, z, bczMax.Z);
                }
                // Each corner is moved along the view direction onto the plane through the target
                // view origin, so both ends lie on the cut line.
                var pt1 = bczMin + refViewDir * refViewDir.DotProduct(refViewOrigin - bczMin);
                var pt2 = bczMax - refViewDir * refViewDir.DotProduct(bczMax - refViewOrigin);

                pt1 = t.OfPoint(pt1);
                pt2 = t.OfPoint(pt2);
                // Pulls both ends inward by SectCorrection along the line.
                var correctionNorm = (pt2 - pt1).Normalize();
                pt1 = pt1 + correctionNorm * SectCorrection;
                pt2 = pt2 - correctionNorm * SectCorrection;
                // A cross-product Z of 1 means the view direction lies to the left of pt1→pt2. The
                // other branch reverses the ends, which puts it on the left whenever the two are
                // perpendicular.
                if (Math.Abs(correctionNorm.CrossProduct(refViewDirection).Z - 1) < 0.01)
                {
                  border.Add(new vim.Line2
                  {
                    end0 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt1.Y },
                    end1 = new vim.Vector2 { x = (float)pt2.X, y = (float)pt2.Y }
                  });
                }
                else
                {
                  border.Add(new vim.Line2
                  {
                    end0 = new vim.Vector2 { x = (float)pt2.X, y = (float)pt2.Y },
                    end1 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt1.Y }
                  });
                }
              }
              else
              {
                // Uses the reference callout's crop shape, reducing each curve to the straight
                // segment between its endpoints.
                foreach (var curveLoop in View.GetCropRegionShapeManagerForReferenceCallout(view.Document, elem.Id).GetCropShape())
                {
                  foreach (var curve in curveLoop)
                  {
                    var pt1 = curve.GetEndPoint(0);
                    var pt2 = curve.GetEndPoint(1);

                    // Skips edges that collapse to a point in plan, such as vertical edges.
                    if (Math.Abs(pt1.X - pt2.X) < 0.000001 && Math.Abs(pt1.Y - pt2.Y) < 0.000001)
                      continue;

                    var pt1t = t.OfPoint(pt1);
                    var pt2t = t.OfPoint(pt2);

                    // Skips a curve that exactly retraces the previous line in reverse (swapped
                    // endpoints, tolerance 1e-6).
                    if (border.Count > 0)
                    {
                      var lastLine = border.Last();
                      if (Math.Abs(lastLine.end0.x - pt2t.X) < 0.000001 &&
                          Math.Abs(lastLine.end0.y - pt2t.Y) < 0.000001 &&
                          Math.Abs(lastLine.end1.x - pt1t.X) < 0.000001 &&
                          Math.Abs(lastLine.end1.y - pt1t.Y) < 0.000001)
                        continue;
                    }

                    border.Add(new vim.Line2
                    {
                      end0 = new vim.Vector2 { x = (float)pt1t.X, y = (float)pt1t.Y },
                      end1 = new vim.Vector2 { x = (float)pt2t.X, y = (float)pt2t.Y },
                    });
                  }
                }
              }
              
            }
          }
          else // ref view plan not orthogonal
          {
            // The target view is not orthogonal to this one, so the link is drawn as the outline
            // of its crop region.
            symbolType = vim.SheetLink.SymbolType.Rectangle;
            if (!isSectionSheetReferenceView)
            {
              // Takes crop-box local coordinates to model space, then into this view's crop-box
              // frame, then scales them; the four corners at z = 0 form a closed rectangle.
              var s = cbTransformInverse.Multiply(boundingBox.Transform).ScaleBasisAndOrigin(1.0 / GetScale(view));

              var pt1 = s.OfPoint(new XYZ(boundingBox.Min.X, boundingBox.Min.Y, 0.0));
              var pt2 = s.OfPoint(new XYZ(boundingBox.Max.X, boundingBox.Min.Y, 0.0));
              var pt3 = s.OfPoint(new XYZ(boundingBox.Max.X, boundingBox.Max.Y, 0.0));
              var pt4 = s.OfPoint(new XYZ(boundingBox.Min.X, boundingBox.Max.Y, 0.0));

              border.Add(new vim.Line2
              {
                end0 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt1.Y },
                end1 = new vim.Vector2 { x = (float)pt2.X, y = (float)pt2.Y }
              });
              border.Add(new vim.Line2
              {
                end0 = new vim.Vector2 { x = (float)pt2.X, y = (float)pt2.Y },
                end1 = new vim.Vector2 { x = (float)pt3.X, y = (float)pt3.Y }
              });
              border.Add(new vim.Line2
              {
                end0 = new vim.Vector2 { x = (float)pt3.X, y = (float)pt3.Y },
                end1 = new vim.Vector2 { x = (float)pt4.X, y = (float)pt4.Y }
              });
              border.Add(new vim.Line2
              {
                end0 = new vim.Vector2 { x = (float)pt4.X, y = (float)pt4.Y },
                end1 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt1.Y }
              });
            }
            else
            {
              // Unlike the section branch, degenerate or retraced edges are kept here.
              foreach (var curveLoop in View.GetCropRegionShapeManagerForReferenceCallout(view.Document, elem.Id).GetCropShape())
              {
                foreach (var curve in curveLoop)
                {
                  var pt1 = t.OfPoint(curve.GetEndPoint(0));
                  var pt2 = t.OfPoint(curve.GetEndPoint(1));
                  border.Add(new vim.Line2
                  {
                    end0 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt1.Y },
                    end1 = new vim.Vector2 { x = (float)pt2.X, y = (float)pt2.Y },
                  });
                }
              }
            }            
          }

          // The discipline falls back to Invalid when the view has no discipline.
          sViewPort.links.Add(new vim.SheetLink
          {
            sheetNumber =  sheetNumber,
            detailNumber = detailNumber,
            discipline = view.HasViewDiscipline() ? CommonUtils.ToEvvirelSheetDiscipline(view.Discipline) : vim.SSheet.SheetDiscipline.Invalid,
            lines = border,
            symbol = symbolType
          });
        }
        catch (Exception ex)
        {
          amazon.lib.Log.Write($"Skip hyperlink due to exception: {ex}");
        }
      }
    }

    /// <summary>
    /// For each level whose bubble is visible at either end, links to the first non-dependent floor
    /// plan generated from that level. Each visible end gets one vertical line of length one.
    /// Missing sheet or detail numbers become empty strings.
    /// </summary>
    public static void AddLevelSheetLinks(this vim.SViewPort sViewPort, View view, Transform cbTransformInverse)
    {
      var levelCollector = new FilteredElementCollector(view.Document, view.Id).OfCategory(BuiltInCategory.OST_Levels);
      var t = cbTransformInverse.ScaleBasisAndOrigin(1.0 / GetScale(view));

      foreach (var elem in levelCollector)
      {
        var level = (Level)elem;
        bool topEndVisible = false, bottomEndVisible = false;
        // A failure reading bubble visibility is logged and treats both ends as hidden.
        try
        {
          if (level.CanBeVisibleInView(view))
          {
            topEndVisible = level.IsBubbleVisibleInView(DatumEnds.End0, view);
            bottomEndVisible = level.IsBubbleVisibleInView(DatumEnds.End1, view);
          }
        }
        catch (Exception ex)
        {
          amazon.lib.Log.Write("Exception at View {0} on get level bubble visibility : '{1}'", view.Name, ex.ToString());
        }

        if (topEndVisible || bottomEndVisible)
        {
          // Scans every plan view in the document for each qualifying level.
          var refView = new FilteredElementCollector(view.Document).OfClass(typeof(ViewPlan)).Select((Element elem) =>
          {
            return new { elem, viewplan = elem as ViewPlan };
          }).Where((a) =>
          {
            // An invalid primary view id excludes dependent views; only floor plans whose
            // generating level is this level qualify.
            return a.viewplan.GetPrimaryViewId() == ElementId.InvalidElementId &&
              a.viewplan.GenLevel != null &&
              a.viewplan.GenLevel.Id == level.Id &&
              a.viewplan.ViewType == ViewType.FloorPlan;
          }).Select(a => a.viewplan).FirstOrDefault();

          if (refView != null)
          {
            var refSheetNumberParam = refView.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER);
            var refDetailNumberParam = refView.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);

            var bb = level.get_BoundingBox(view);
            var right = view.RightDirection;
            // element0 is the end of the bounding box that comes first along the right direction,
            // and element1 the last, both at the level's elevation. With right = (-1,0,0) and X
            // from 0 to 20, element0 has X = 20 and element1 has X = 0.
            var element0 = new XYZ(right.X < 0 ? bb.Max.X : bb.Min.X, right.Y < 0 ? bb.Max.Y : bb.Min.Y, level.ProjectElevation);
            var element1 = new XYZ(right.X < 0 ? bb.Min.X : bb.Max.X, right.Y < 0 ? bb.Min.Y : bb.Max.Y, level.ProjectElevation);

            var border = new List<vim.Line2>();

            if (topEndVisible)
            {
              var pt = t.OfPoint(element0);
              var vec = new vim.Vector2
              {
                x = (float)(pt.X + LevelCorrection),
                y = (float)(pt.Y)
              };
              // Segment of length one going up in Y from the shifted End0 point.
              border.Add(new vim.Line2
              {
                end0 = vec,
                end1 = new vim.Vector2 { x = vec.x, y = vec.y + 1 }
              });
            }

            if (bottomEndVisible)
            {
              var pt = t.OfPoint(element1);
              var vec = new vim.Vector2
              {
                x = (float)(pt.X - LevelCorrection),
                y = (float)(pt.Y)
              };
              // Same vertical segment for the End1 end, shifted the other way.
              border.Add(new vim.Line2
              {
                end0 = vec,
                end1 = new vim.Vector2 { x = vec.x, y = vec.y + 1 }
              });
            }

            sViewPort.links.Add(new vim.SheetLink
            {
              sheetNumber = refSheetNumberParam?.AsString() ?? string.Empty,
              detailNumber = refDetailNumberParam?.AsString() ?? string.Empty,
              lines = border,
              symbol = vim.SheetLink.SymbolType.LevelHead,
              discipline = view.HasViewDiscipline() ? CommonUtils.ToEvvirelSheetDiscipline(view.Discipline) : vim.SSheet.SheetDiscipline.Invalid
            });
          }
        }
      }
    }

    /// <summary>
    /// Far clipping takes its offset from the crop box's Min.Z, which is measured in the crop box's
    /// own frame.
    /// </summary>
    public static void AddViewSectionSpecificData(this vim.SViewPort sViewPort, ViewSection viewSection)
    {
      sViewPort.farClipping = new vim.FarClipping()
      {
        Enabled = viewSection.CropBox.Enabled,
        Offset = viewSection.CropBox.Min.Z
      };
    }

    /// <summary>
    /// Records the plan's view range with offsets relative to the cut plane, and advances
    /// elevationOffset by the cut plane offset; a null offset counts as 0. If the view returns no
    /// range, nothing changes.
    /// </summary>
    public static void AddViewPlanSpecificData(this vim.SViewPort sViewPort, ViewPlan viewPlan, ref double? elevationOffset)
    {
      var range = viewPlan.GetViewRange();
      if (range == null)
        return;

      var cutPlaneOffset = range.GetOffset(PlanViewPlane.CutPlane);
      // Captured before elevationOffset is updated, so level adjustments are measured from the
      // level and not from the cut height.
      var currentLevelElevation = elevationOffset ?? 0;

      vim.LevelData CreateLevelData(PlanViewPlane planViewPlane)
      {
        // Example: top offset 7 and cut offset 4 give a CutOffset of 3. If the top references a
        // level at 20 while the current level is at 10, the result is 3 + 10 = 13.
        var levelData = new vim.LevelData()
        {
          CutOffset = range.GetOffset(planViewPlane) - cutPlaneOffset
        };

        var id = range.GetLevelId(planViewPlane);
        // Ids of 0 or below are treated as unlimited and stored as "-1".
        if (id.IntegerValue > 0)
        {
          levelData.isUnlimited = false;
          levelData.Id = id.IntegerValue.ToString();
          if (viewPlan.Document.GetElement(id) is Level level)
          {
            levelData.Name = level.Name;
            // for cross-level plans we want to calculate offset relative to current level
            levelData.CutOffset += level.ProjectElevation - currentLevelElevation;
          }
          else
          {
            levelData.Name = string.Empty;
          }
        }
        else
        {
          levelData.isUnlimited = true;
          levelData.Id = "-1";
        }

        return levelData;
      }

      // Starts from the plan view's own name and id, and replaces them with the referenced level's
      // when the id is valid.
      vim.CutLevelData CreateCutLevelData(PlanViewPlane planViewPlane)
      {
        var levelData = new vim.CutLevelData()
        {
          Name = viewPlan.Name,
          Id = viewPlan.Id.IntegerValue.ToString()
        };

        var id = range.GetLevelId(planViewPlane);
        if (id.IntegerValue > 0)
        {
          levelData.Id = id.IntegerValue.ToString();
          if (viewPlan.Document.GetElement(id) is Level level)
          {
            levelData.Name = level.Name;
          }
        }
        else
        {
          levelData.Id = "-1";
        }

        return levelData;
      }

      // Example: a level at 10 with a cut offset of 4 gives 14, which CreateBoundingBoxTransform
      // uses as the origin height.
      elevationOffset = (elevationOffset ?? 0) + cutPlaneOffset;
      sViewPort.viewRange = new vim.ViewRange()
      {
        LevelTop = CreateLevelData(PlanViewPlane.TopClipPlane),
        LevelBottom = CreateLevelData(PlanViewPlane.BottomClipPlane),
        LevelCut = CreateCutLevelData(PlanViewPlane.CutPlane)
      };
    }

    /// <summary>
    /// Stores the given corners and transform as they are.
    /// </summary>
    public static void AddBoundingBox(this vim.SViewPort sViewPort, vim.Vector3d minPt, vim.Vector3d maxPt, vim.Transform_d transform)
    {
      sViewPort.cropBox = new vim.BoundingBoxXYZ()
      {
        minPt = minPt,
        maxPt = maxPt,
        transform = transform
      };
    }

    /// <summary>
    /// Records the scale and the viewport's box outline on the sheet, passed with convert: false.
    /// </summary>
    public static void AddCropBoxData(this vim.SViewPort sViewPort, View view, Viewport viewport)
    {
      sViewPort.cropBoxScale = GetScale(view);
      sViewPort.boxMin = CommonUtils.ToSVector3(viewport.GetBoxOutline().MinimumPoint, convert: false);
      sViewPort.boxMax = CommonUtils.ToSVector3(viewport.GetBoxOutline().MaximumPoint, convert: false);
    }

    /// <summary>
    /// U goes to x and V goes to z, with y set to zero.
    /// </summary>
    public static vim.Vector3d ToVector3d(this UV uv)
    {
      return new vim.Vector3d(uv.U, 0, uv.V);
    }

    /// <summary>
    /// Returns 100 when the view reports scale 0, so callers that divide by the scale stay finite.
    /// </summary>
    private static int GetScale(View view)
    {
      if (view.Scale == 0)
        return 100;  // Workaround for transition to Revit 2018.5
      return view.Scale;
    }
  }

  public static class SViewPortFactory
  {
    /// <summary>
    /// Returns null after logging if any step throws. level_elevation stays null when the view has
    /// no generating level.
    /// </summary>
    public static vim.SViewPort Create(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Viewport viewport)
    {
      try
      {
        var sViewPort = new vim.SViewPort();
        double? level_elevation = view.GenLevel?.ProjectElevation;
        sViewPort.ActivePhaseName = Phases.GetCurrentPhaseName(view);
        sViewPort.ActivePhaseFilter = (int)Phases.GetPhaseFilterView(view);

        if (view is Autodesk.Revit.DB.ViewSection viewSection)
        {
          SViewPortExtensions.AddViewSectionSpecificData(sViewPort, viewSection);
        }

        if (view is Autodesk.Revit.DB.ViewPlan viewPlan)
        {
          SViewPortExtensions.AddViewPlanSpecificData(sViewPort, viewPlan, ref level_elevation);
        }

        var (t, cbTransformInverse, minPt, maxPt) = CreateBoundingBoxTransform(view, viewport, level_elevation);
        SViewPortExtensions.AddBoundingBox(sViewPort, minPt, maxPt, t);
        SViewPortExtensions.AddCropBoxData(sViewPort, view, viewport);
        sViewPort.Id = viewport.UniqueId;
        sViewPort.detailNumber = viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
        // The list must exist before the two link methods append to it.
        sViewPort.links = new List<vim.SheetLink>();

        SViewPortExtensions.AddSheetLinks(sViewPort, view, cbTransformInverse);
        SViewPortExtensions.AddLevelSheetLinks(sViewPort, view, cbTransformInverse);

        return sViewPort;
      }
      catch (Exception ex)
      {
        amazon.lib.Log.Write("Error on View {0} at fillViewport : '{1}'", view.Name, ex);
        return null;
      }
    }

    /// <summary>
    /// Returns the viewer transform, the inverse crop-box transform and the outline corners. When
    /// the outline centre's squared length exceeds 1000 (for example, centre (40,0,0) gives 1600),
    /// the outline is recentred and the scaled centre is moved into both transforms.
    /// </summary>
    private static (vim.Transform_d, Transform, vim.Vector3d, vim.Vector3d) CreateBoundingBoxTransform(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Viewport viewport, double? elevationOffset)
    {
      var t = CommonUtils.ToViewerCs(CommonUtils.RotateSheetTransform(viewport.Rotation, view));
     
      // When an elevation offset exists, it replaces the origin's y component.
      if (elevationOffset != null)
        t.Orig.y = elevationOffset.Value;

      Transform cbTransformInverse;

      var min = view.Outline.Min.ToVector3d();
      var max = view.Outline.Max.ToVector3d();

      var center = (min + max) / 2;
      if (center.LenghtSq() > 1000)
      {
        min -= center;
        max -= center;
        center *= view.Scale;
        t.Orig -= t.TransformVector(center);
        center = vim.Vector3d.ConvertToNavis(center);
        // Built from the sheet rotation transform with the converted centre removed from its
        // origin, then inverted, so sheet links shift with the recentred outline.
        cbTransformInverse = new Transform(CommonUtils.RotateSheetTransform(viewport.Rotation, view));
        cbTransformInverse.Origin -= view.CropBox.Transform.OfVector(new XYZ(center.x, center.y, center.z));
        cbTransformInverse = cbTransformInverse.Inverse;
      }
      else
      {
        // With a small centre, the plain inverse of the crop box transform is used.
        cbTransformInverse = view.CropBox.Transform.Inverse;
      }

      return (t, cbTransformInverse, min, max);
    }
  }

  /// <summary>
  /// The id is a hash of the file name only, so files with the same name in different folders get
  /// the same id.
  /// </summary>
  public class TextureDesc: vim.Vimexp2.SceneTexture
  {
    public TextureDesc(string texturePath)
    {
      this.path = texturePath;
      ulong texture_id = vim.Hash.Long(System.IO.Path.GetFileName(this.path), 0);
      this.Id = vimexp.Utils.LongToGUID(texture_id, 0);
    }
  }

  public static class Textures
  {
    static string ProgramFolder
    {
      get
      {
        // Returns the ProgramFiles(x86) variable when pointers are 8 bytes or
        // PROCESSOR_ARCHITEW6432 is set, otherwise ProgramFiles.
        if (8 == IntPtr.Size
          || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
        {
          return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        }
        else
        {
          return Environment.GetEnvironmentVariable("ProgramFiles");
        }
      }
    }


    /// <summary>
    /// The three material folders differ only in the numbered subfolder under Textures.
    /// </summary>
    public static string MaterialsFolder2
    {
      get
      {
        return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\2\\Mats\\";
      }
    }

    public static string MaterialsFolder1
    {
      get
      {
        return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\1\\Mats\\";
      }
    }

    public static string MaterialsFolder3
    {
      get
      {
        return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\3\\Mats\\";
      }
    }

    /// <summary>
    /// Resolves the path, prefers a .jpg sibling, and registers a texture. An empty result is
    /// logged and returns Guid.Empty.
    /// </summary>
    public static vimexp.Guid CreateTexture(string paths)
    {
      string path = CommonUtils.TryGetRealPath(paths);
      path = TryGetJpgTexture(path);
      if (!string.IsNullOrEmpty(path))
      {
        amazon.lib.Log.WriteOnce("Texture path found: {0}", path);
        return GetTextureGuid(path);
      }
      else
      {
        amazon.lib.Log.WriteOnce("Texture path not found for: {0}", paths);
        return vimexp.Guid.Empty;
      }
    }

    /// <summary>
    /// Adds a new descriptor to the current scene on every call and returns its hashed id.
    /// </summary>
    static vimexp.Guid GetTextureGuid(string textureName)
    {
      var texture_descr = new TextureDesc(textureName);
      DocumentStack.GetCurrentScene().Add(texture_descr);
      return texture_descr.Id;
    }

    /// <summary>
    /// Returns the .jpg beside the path if that file exists; otherwise returns the path unchanged,
    /// including null or empty.
    /// </summary>
    static string TryGetJpgTexture(string path)
    {
      if (string.IsNullOrEmpty(path))
        return path;

      string jpg = System.IO.Path.ChangeExtension(path, ".jpg");
      if (System.IO.File.Exists(jpg))
        return jpg;

      return path;
    }
  }
}
