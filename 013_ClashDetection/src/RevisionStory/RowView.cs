/*
 * Renders one revision row. Refresh writes the revision number, the product markers, the local
 * date and time and the author into the UI texts and images. It then picks one of four styles from
 * the selected and toggled flags. The style step sets the background, text colours and fonts, and
 * is skipped when the style equals the last one applied. Click and double-click from the
 * DoubleClickButton are wired in Awake and re-raised as plain OnClick and OnDoubleClick events for
 * the presenter.
 */
using System;
using System.Globalization;
using aux;
using cde.util;
using paramData;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Daltalia.Localization;

namespace RevisionStory
{
    public class RowView : BaseView5
    {
        [SerializeField]
        private Image backgroundImage;
        [SerializeField]
        private Text nameText;
        [SerializeField]
        private Text revitNumberText;
        [SerializeField]
        private Image evvirelImage;
        [SerializeField]
        private Image cdeImage;
        [SerializeField]
        private Image revitImage;
        [SerializeField]
        private Text datetimeText;
        [SerializeField]
        private Text authorText;
        [SerializeField]
        private DoubleClickButton btn;

        /// <summary>
        /// White with zero alpha, so the unselected background is fully see-through.
        /// </summary>
        private static readonly Color transparent = new Color(1, 1, 1, 0);
        private static readonly Color textNoneSelected = new Color(0.38039216f, 0.38039216f, 0.38039216f);
        private static readonly Color textSelected = new Color(0.16862746f, 0.16862746f, 0.16862746f);
        private static readonly Color textToggled = new Color(0.11372549f, 0.43529412f, 0.92941177f);
        private static readonly Color bgSelected = new Color(0.7411765f, 0.827451f, 0.972549f);

        /// <summary>
        /// Plain value snapshot of one revision; dateTimeUtc is expected to have DateTimeKind.Utc.
        /// </summary>
        public struct RowData
        {
            public string guid;

            public string revisionNumber;
            public string author;
            public DateTime dateTimeUtc;

            public bool isEvvirelRevizion;
            public string revitVersionNumber;

            /// <summary>
            /// Null means there is no CDE link, and the CDE icon is hidden.
            /// </summary>
            public ICde cdeLink;
        }

        public event Action OnClick;
        public event Action OnDoubleClick;

        public void Refresh(RowData data, bool selected, bool toggled)
        {
            // A non-UTC kind is only logged and rendering continues. ToLocalTime below still
            // converts the value: an Unspecified kind is treated as UTC, and a Local one is left
            // as is.
            if (data.dateTimeUtc.Kind != DateTimeKind.Utc)
            {
                Debug.LogError("RevisionStory RowData unexpected kind " + data.dateTimeUtc);
            }
            nameText.text = data.revisionNumber;
            evvirelImage.gameObject.SetActive(data.isEvvirelRevizion);

            this.CdeImageFill(data);
            this.RevitVersionFill(data);

            CultureInfo currentCulture = LocalizationImpl.Instance.currentCulture;
            DateTime dateTime = data.dateTimeUtc.ToLocalTime();
            // Builds two lines: the date in bold using the app's culture date format, then a
            // 12-hour time with the culture's AM/PM designator. For example, 14:05 local time
            // becomes 02:05 PM under an English culture.
            string str1 = string.Format("<b>{0}</b>\n{1}", (object)dateTime.ToString(TypeHelper.currentCultureDateFormat, (IFormatProvider)currentCulture), (object)dateTime.ToString("hh:mm tt", (IFormatProvider)currentCulture));

            datetimeText.text = str1;
            // Every space becomes a line break, so "First Last" shows as two lines.
            string str2 = data.author.Replace(' ', '\n');
            authorText.text = str2;

            // Mapping: neither flag gives NoneSelected, both give SelectedToggled, toggled alone
            // gives Toggled, and selected alone gives Selected.
            var vr = RevisionViewStyleType.NoneSelected;
            if (!selected && !toggled)
                vr = RevisionViewStyleType.NoneSelected;
            else if (selected && toggled)
                vr = RevisionViewStyleType.SelectedToggled;
            else if (toggled)
                vr = RevisionViewStyleType.Toggled;
            else
                vr = RevisionViewStyleType.Selected;

            this.RefreshWithStyle(vr);
        }


        private void CdeImageFill(RowData data)
        {
            this.cdeImage.gameObject.SetActive(data.cdeLink != null);
            // A sprite is built even when the icon is hidden; without a link, the default CDE icon
            // from SerializedDataHolder is used.
            var sprite = TextureHelper.CreateSprite(data.cdeLink?.GetTexture16() ?? Singleton<SerializedDataHolder>.Instance.defaultCdeIcon16);
            this.cdeImage.overrideSprite = sprite;
        }

        private void RevitVersionFill(RowData data)
        {
            // The Revit icon and the number text appear only for a non-empty version string, and
            // they are shown or hidden together.
            if (!string.IsNullOrEmpty(data.revitVersionNumber))
            {
                this.revitImage.gameObject.SetActive(true);
                this.revitNumberText.gameObject.SetActive(true);
                this.revitNumberText.text = data.revitVersionNumber;
            }
            else
            {
                this.revitImage.gameObject.SetActive(false);
                this.revitNumberText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Listeners are attached once per view instance; the DoubleClickButton events become the
        /// C# events the presenter subscribes to.
        /// </summary>
        private void Awake()
        {
            this.btn.onClick.AddListener(FireClick);
            this.btn.onDoubleClick.AddListener(FireDoubleClick);
        }

        private void FireClick()
        {
            if (this.OnClick != null)
                this.OnClick();
        }

        private void FireDoubleClick()
        {
            if (this.OnDoubleClick != null)
                this.OnDoubleClick();
        }

        /// <summary>
        /// Last applied style. It is null until the first call, so the first RefreshWithStyle
        /// always applies.
        /// </summary>
        private RevisionViewStyleType? revisionViewStyleType;

        private enum RevisionViewStyleType
        {
            NoneSelected, Selected, Toggled, SelectedToggled
        }

        private void RefreshWithStyle(RevisionViewStyleType newRevisionViewStyleType)
        {
            // to avoid extra allocations
            if (revisionViewStyleType.HasValue && revisionViewStyleType == newRevisionViewStyleType)
                return;
            revisionViewStyleType = newRevisionViewStyleType;

            // Selected states use the bgSelected background and RobotoMedium, and toggled states
            // use the textToggled colour whether or not the row is selected. revitNumberText stays
            // RobotoRegular in every style, and its colour is never changed here.
            switch (this.revisionViewStyleType)
            {
                case RevisionViewStyleType.NoneSelected:
                    backgroundImage.color = transparent;

                    nameText.color = textNoneSelected;
                    datetimeText.color = textNoneSelected;
                    authorText.color = textNoneSelected;

                    var vv = FontsDef.RobotoRegular;
                    nameText.font = vv;
                    revitNumberText.font = FontsDef.RobotoRegular;
                    datetimeText.font = vv;
                    authorText.font = vv;
                    break;
                case RevisionViewStyleType.Selected:
                    backgroundImage.color = bgSelected;

                    nameText.color = textSelected;
                    datetimeText.color = textSelected;
                    authorText.color = textSelected;

                    var vb = FontsDef.RobotoMedium;
                    nameText.font = vb;
                    revitNumberText.font = FontsDef.RobotoRegular;
                    datetimeText.font = vb;
                    authorText.font = vb;
                    break;
                case RevisionViewStyleType.Toggled:
                    backgroundImage.color = transparent;

                    nameText.color = textToggled;
                    datetimeText.color = textToggled;
                    authorText.color = textToggled;

                    var by = FontsDef.RobotoRegular;
                    revitNumberText.font = FontsDef.RobotoRegular;
                    nameText.font = by;
                    datetimeText.font = by;
                    authorText.font = by;
                    break;
                case RevisionViewStyleType.SelectedToggled:
                    backgroundImage.color = bgSelected;

                    nameText.color = textToggled;
                    datetimeText.color = textToggled;
                    authorText.color = textToggled;

                    var bb = FontsDef.RobotoMedium;
                    nameText.font = bb;
                    revitNumberText.font = FontsDef.RobotoRegular;
                    datetimeText.font = bb;
                    authorText.font = bb;
                    break;
            }
        }
    }
}
