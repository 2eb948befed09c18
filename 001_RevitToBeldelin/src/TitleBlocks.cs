/*
 * Computes and caches, per sheet, a 2D rectangle enclosing the title blocks on a Revit sheet.
 * GetTitleBlockExtents checks a cache keyed by the sheet's UniqueId and otherwise calls
 * CollectTitleBlocksExtentsForSheet, which merges the corners of the sheet's title-block instances
 * and stores the result.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Architecture;
using amazon.lib;
using Autodesk.Revit.DB;
using v = vim;
using System.IO;
using w = System.Windows;

namespace RevitToBeldelin
{
    public class TitleBlocks
    {
        /// <summary>
        /// A sheet whose extents came out null is cached as null, and TryGetValue then returns that
        /// null without collecting again.
        /// </summary>
        private readonly Dictionary<string, v.BoundingBox2> _sheetTitleBlockExtentsById = new Dictionary<string, v.BoundingBox2>();

        public v.BoundingBox2 GetTitleBlockExtents(ViewSheet vs)
        {
            var doc = vs.Document;
            if (doc == null)
            {
                return null;
            }

            var vsId = vs.UniqueId;
            if (_sheetTitleBlockExtentsById.TryGetValue(vsId, out var extents))
            {
                return extents;
            }
            return CollectTitleBlocksExtentsForSheet(vs);
        }

        private v.BoundingBox2 CollectTitleBlocksExtentsForSheet(ViewSheet vs)
        {
            var doc = vs.Document;
            var collector = new FilteredElementCollector(doc);

            collector.OfCategory(BuiltInCategory.OST_TitleBlocks);
            collector.OfClass(typeof(FamilyInstance));

            var vsId = vs.Id;

            // Keeps only elements owned by this sheet, so title blocks on other sheets are
            // excluded.
            collector.OwnedByView(vsId);
            var sheetView = doc.GetElement(vsId) as View;

            // Stays null until the first non-null box, so a sheet without measurable title blocks
            // yields null.
            v.BoundingBox2 titleBlocksExtents = null;
            foreach (var tb in collector)
            {
                var tbBBox = tb.get_BoundingBox(sheetView);
                if (tbBBox != null)
                {
                    if (titleBlocksExtents == null)
                    {
                        titleBlocksExtents = v.BoundingBox2.Create();
                    }
                    // Only X and Y of each box corner are kept.
                    titleBlocksExtents.AddPoint(tbBBox.Min.X, tbBBox.Min.Y);
                    titleBlocksExtents.AddPoint(tbBBox.Max.X, tbBBox.Max.Y);
                }
                else
                {
                    Log.Warning("CollectDocumentTitleBlocksExtents: titleblock bounding box is null!");
                }
            }

            var id = vs.UniqueId;
            _sheetTitleBlockExtentsById[id] = titleBlocksExtents;
            return titleBlocksExtents;
        }
    }
}
