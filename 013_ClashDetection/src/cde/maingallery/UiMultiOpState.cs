namespace cde.maingallery
{
    /// <summary>
    /// The visual states of the table header's multi-operation checkbox: indexes into the states
    /// of its ButtonMultiState5 (TableHeaderPresenter picks one, MainGalleryTableHeader shows it).
    /// </summary>
    public static class UiMultiOpState
    {
        /// <summary>Nothing is selectable.</summary>
        public const int DISABLED = 0;
        /// <summary>Something is selectable, nothing is selected.</summary>
        public const int UNCHECKED = 1;
        /// <summary>All are selected.</summary>
        public const int CHECKED = 2;
        /// <summary>Some but not all are selected.</summary>
        public const int CHECKING_TO_CHECKED = 3;
        /// <summary>All are selected for making available offline (MAO).</summary>
        public const int CHECKING = 4;
        /// <summary>All are selected and none can be changed (cool-down).</summary>
        public const int CHECKED_IMMUTABLE = 5;
        /// <summary>MAO cool-down: the change to checked is under way and can't be changed.</summary>
        public const int UNCHECKED_TO_CHECKED_IMMUTABLE = 6;
    }
}
