// New in the build: written from its caller (the viewer's tree model asks for an attribute's lookup hint with it).
namespace ralveto
{
    public partial class Project
    {
        /// <summary>
        /// The project is opened without preparing attribute lookups for the views (the tree model then asks
        /// with AttribBase.FlagsEnum.Skip instead of LoadPrepareForView). Nothing sets it here: opens are full.
        /// </summary>
        public bool FastLoad { get; set; }
    }
}
