namespace Evvirel
{
    /// <summary>
    /// The Vectorworks document that an export reads: its attributes go on the scene part's root entity.
    /// </summary>
    public class VW_Project
    {
        public string path;

        public VW_Project(string path)
        {
            this.path = path ?? "";
        }
    }
}
