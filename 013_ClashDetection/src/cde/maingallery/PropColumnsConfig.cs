namespace cde.maingallery
{
    /// <summary>
    /// The widths of the main gallery's property columns, shared by the header and the rows so
    /// that their cells line up; a column without a width gets 0.
    /// </summary>
    public static class PropColumnsConfig
    {
        public const float ModificationDateWidth = 160f;
        public const float SizeWidth = 100f;

        public static float TryGetWidthByPropType(PropTypeFlags singleProp)
        {
            switch (singleProp)
            {
                case PropTypeFlags.ModificationDate: return ModificationDateWidth;
                case PropTypeFlags.Size: return SizeWidth;
            }
            return 0f;
        }
    }
}
