// The model the Revit host example (and tests/Revit.Tests) opens in the Revit stand-in: a project in feet with a level,
// the material "Brick", a wall with the parameter "Fire Rating", a floor of brick, the 3D view and sheet types and a 3D view "{3D}" (the
// active one).
using Autodesk.Revit.DB;

namespace RevitExample
{
    public static class ExampleModel
    {
        public static Document Open(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            var doc = new Document(app) { PathName = path, Title = System.IO.Path.GetFileNameWithoutExtension(path) };
            app.Documents.Add(doc);
            var level = doc.AddElement(new Level { Name = "Level 1", Category = new Category(BuiltInCategory.OST_Levels, "Levels") });
            var brick = doc.AddElement(new Material { Name = "Brick", Color = new Color(204, 51, 0), Category = new Category(BuiltInCategory.OST_Materials, "Materials") });

            var wallType = doc.AddElement(new ElementType { Name = "Generic - 200mm", FamilyName = "Basic Wall" });
            var wall = doc.AddElement(new Element { Name = "Wall A", Category = new Category(BuiltInCategory.OST_Walls, "Walls"), LevelId = level.Id, TypeId = wallType.Id });
            wall.Geometry.Add(Box(new XYZ(0, 0, 0), new XYZ(10, 0.5, 10), ElementId.InvalidElementId));
            wall.AddParameter(new Parameter("Fire Rating", "2h"));

            var floor = doc.AddElement(new Element { Name = "Floor B", Category = new Category(BuiltInCategory.OST_Floors, "Floors"), LevelId = level.Id });
            floor.Geometry.Add(Box(new XYZ(0, 0, -1), new XYZ(10, 10, 0), brick.Id));

            doc.AddElement(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            doc.AddElement(new ViewFamilyType { Name = "Sheet", ViewFamily = ViewFamily.Sheet });
            var view = doc.AddElement(new View3D { Name = "{3D}" });
            view.AddParameter(new Parameter("Phase Filter", ElementId.InvalidElementId, BuiltInParameter.VIEW_PHASE_FILTER));
            doc.ActiveView = view;
            return doc;
        }

        /// <summary>An axis-aligned box from min to max: six planar faces of two triangles, of the material given.</summary>
        public static Solid Box(XYZ min, XYZ max, ElementId material)
        {
            var solid = new Solid { Volume = (max.X - min.X) * (max.Y - min.Y) * (max.Z - min.Z) };
            XYZ P(int i) => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            // each face's corners in order round the face, seen from outside
            int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var f in faces)
            {
                var face = new PlanarFace { MaterialElementId = material };
                foreach (var i in f) face.Mesh.Vertices.Add(P(i));
                face.Mesh.Indices.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
                var a = face.Mesh.Vertices[0];
                face.FaceNormal = face.Mesh.Vertices[1].Subtract(a).CrossProduct(face.Mesh.Vertices[2].Subtract(a)).Normalize();
                face.Origin = a;
                solid.Faces.Add(face);
            }
            return solid;
        }
    }
}
