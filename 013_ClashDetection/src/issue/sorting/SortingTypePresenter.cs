/*
 * A toggle presenter for one sorting type. It caches the localized caption of its wrapper's key
 * and pushes the toggle state and caption to the view whenever one exists.
 */
using vim;
using ui6;
using Daltalia.Localization;

namespace issue.sorting
{
    public class SortingTypePresenter : ToggleablePresenter<ToggleStrokeButton, SortingTypeWrapper>
    {
        /// <summary>
        /// Cached so that pickers can sort presenters by caption without localizing again. It
        /// changes only in the constructor and in HandleLanguageChanged.
        /// </summary>
        public string LocalizedText { get; private set; }
        
        public SortingTypePresenter(SortingTypeWrapper data, ToggleStrokeButton prefab, float height) : base(data, prefab, height)
        {
            RefreshLocalizedText();
        }

        protected override void RefreshView()
        {
            // With no view yet, nothing is drawn. The cached text is applied when RefreshView runs
            // again.
            if(IsViewExist)
            {
                View.Toggle(IsToggled);
                View.SetText(LocalizedText, 232);
            }
        }

        /// <summary>
        /// Relocalizes first so that the view redraws with the caption for the new language.
        /// </summary>
        public void HandleLanguageChanged()
        {
            RefreshLocalizedText();
            RefreshView();
        }

        private void RefreshLocalizedText()
        {
            LocalizationImpl loc = LocalizationImpl.Instance;
            LocalizedText = loc.Localize(data.localizationKey);
        }
    }
}
