// New in the build: written from its caller (the AutoCAD plug-in's new-issue snapshot, 029).
namespace vim
{
    public partial class SMarker
    {
        /// <summary>What a snapshot's sub_markups_type says the snapshot is.</summary>
        public enum SubMarkupsType
        {
            None = 0,
            Image = 1,
        }
    }
}
