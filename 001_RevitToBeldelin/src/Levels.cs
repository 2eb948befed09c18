/*
 * Collects every level in the current document as a level definition with its project elevation
 * and an offset taken from the project base point.
 */
namespace RevitToBeldelin
{
    using System.Collections.Generic;
    using Autodesk.Revit.DB;

    internal static class Levels
    {
        public static List<vim.LevelDef> GetFromCurrentScene()
        {
            Document doc = DocumentStack.GetCurrentDocument();
            FilteredElementCollector levels = new FilteredElementCollector(doc).OfClass(typeof(Level));

            // Only the base point's Z is used, negated into offsetToBase, so every level gets the
            // same offset.
            XYZ basePoint = CommonUtils.GetProjectBasePoint(doc);
            // Stays null when the document has no levels.
            List<vim.LevelDef> results = null;
            foreach (Element element in levels)
            {
                var level = element as Level;
                if (level != null)
                {
                    (results ?? (results = new List<vim.LevelDef>())).Add(new vim.LevelDef
                    {
                        id = level.Name,
                        name = level.Name,
                        elevation = (float)level.ProjectElevation,
                        offsetToBase = (float)(-basePoint.Z),
                        offsetToSurvey = 0,
                    });
                }
            }
            // The count is 0 when the list is still null.
            amazon.lib.Log.Write($"{results?.Count ?? 0} levels");
            return results;
        }
    }
}
