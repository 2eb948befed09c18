namespace RevitToBeldelin
{
    /// <summary> Class to collect detailed info about included elements. </summary>
    public class CylindricalStats
    {
        /// <summary> Count of skipped cylindrical, which has texture. </summary>
        public int SkippedHasTexture { get; set; }

        /// <summary> Count of skipped cylindrical, which has curved boundaries. </summary>
        public int SkippedHasCurvedBound { get; set; }

        /// <summary> Count of skipped cylindrical, which has too large radius. </summary>
        public int SkippedLargeRadius { get; set; }
    }
}
