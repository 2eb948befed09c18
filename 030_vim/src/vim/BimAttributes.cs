// New in the build: written from its one caller (the viewer's SceneBuilder.StructClassIfcAsync): the attribute that
// holds a Revit element's structural classification for IFC, by member, in the standard classification. Nothing in
// the repository writes it yet; its names follow the path the caller gives.
namespace vim
{
    public static class BimAttributes
    {
        public static class Revit
        {
            public static class classificationStructureByMember
            {
                public static class Standard
                {
                    public static readonly ralveto.db.Attrib THIS = new ralveto.db.Attrib()
                    {
                        category_name = "Revit",
                        name = "classificationStructureByMember.Standard",
                        display_name = "Structure by Member (Standard)",
                        value_type = (int)ralveto.db.AttribBase.ValueType.DisplayString
                    };
                }
            }
        }
    }
}
