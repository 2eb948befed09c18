/*
 * A WPF panel that shows the target project name, a preview image, a positioning choice and link
 * or coordinate details, then reports the user's decision once through a callback. Show stores the
 * callback, fills the positioning combo box, sets the preview and picks which blocks are visible
 * from the mode. The OK, scene-change and link-change buttons and window closing all go through
 * ClearAndInvokeAnswer, which clears the stored callback before calling it, so only the first of
 * them reaches the caller. SetPreview works only while a callback is pending, which is why Show
 * stores it before calling SetPreview.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using amazon.lib;
using BribeRo.Positioning;
using BribeRo.Windows;
using vim;

namespace BribeRo.Tabs
{
    public partial class LinkTab : UserControl
    {
        /// <summary>
        /// changeLink asks for a different link, changeScene asks for a different scene, and the
        /// index is the positioning combo selection at the moment of answering.
        /// </summary>
        public delegate void AnswerDelegate(bool changeLink, bool changeScene, int selectedPositioningTypeIndex);
        /// <summary>
        /// Null means no answer is pending; Show sets it and ClearAndInvokeAnswer clears it.
        /// </summary>
        internal AnswerDelegate answer;

        /// <summary>
        /// Drives which blocks Show makes visible; NewScene and ConnectedScene have no case in
        /// Show's switch, so for them only the common setup before the switch is applied.
        /// </summary>
        public enum Mode
        {
            None,
            UseThisModelsCoordinates,
            AlignWithExistingModel,
            LinkedScene,
            // the link wizard's (ExportLink) modes: a new scene, a scene already connected to the model
            NewScene,
            ConnectedScene
        }

        /// <summary>
        /// Show reads appCad.config, so appCad must be non-null; bitmapImage may be null, and
        /// sceneFileName is only used by the LinkedScene and AlignWithExistingModel cases.
        /// </summary>
        public struct ShowArgs
        {
            public DorviLin.AppCadMirrorClient appCad;
            public string exportTo;
            public PositioningType positioningType;
            public BitmapImage bitmapImage;
            public Mode mode;
            public string sceneFileName;
            public bool showSceneChangeButton;
        }

        /// <summary>
        /// Only the three shared members map across; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static Mode ConvertMode(ModelPositioningTab.Mode mode)
        {
            switch (mode)
            {
                case ModelPositioningTab.Mode.None:
                    return Mode.None;
                case ModelPositioningTab.Mode.AlignWithExistingModel:
                    return Mode.AlignWithExistingModel;
                case ModelPositioningTab.Mode.UseThisModelsCoordinates:
                    return Mode.UseThisModelsCoordinates;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), "Can't convert " + mode + " to LinkTab.Mode");
            }
        }

        public LinkTab()
        {
            InitializeComponent();
        }

        public void Show(ShowArgs args, AnswerDelegate answer)
        {
            // Set before SetPreview below, which does nothing while answer is null.
            this.answer = answer;

            vim.HostApp.Id appId = AppShareGUIMaster.HostAppId(args.appCad.config.type);

            ProjectName.Text = args.exportTo;

            // The default preview stays visible until SetPreview receives an image and swaps the
            // two.
            LinkPreviewDef.Visibility = Visibility.Visible;
            LinkPreview.Visibility = Visibility.Collapsed;

            // Reading Result blocks until the async lookup finishes, so Show returns with the
            // combo already filled.
            var items = PositioningHelper.GetPositioningComboBoxItemsAsync(appId, args.appCad).Result;
            PositioningComboBox.ItemsSource = items;
            // The selection made here is what OK, scene change and window closing report back,
            // unless the user changes it.
            PositioningComboBox.SelectedIndex = PositioningHelper.GetPositioningComboBoxItemIndex(items, args.positioningType);

            if (args.bitmapImage != null)
            {
                SetPreview(args.bitmapImage);
            }

            switch (args.mode)
            {
                case Mode.LinkedScene:
                    // The linked-scene block depends on whether the host app's plugin supports
                    // switchback links.
                    LinkedSceneBlock.Visibility = HostApp.IsPluginSupportSwitchbackLink(appId) ? Visibility.Visible : Visibility.Collapsed;
                    LinkTypeLabel.Visibility = Visibility.Visible;
                    LinkedSceneNameTextBlock.Visibility = Visibility.Visible;
                    ModelCoordinatesTypeTextBlock.Visibility = Visibility.Collapsed;
                    SceneChangeButton.Visibility = Visibility.Collapsed;
                    PositioningBlock.Visibility = Visibility.Collapsed;

                    LinkTypeLabel.Content = LocResources.Resources.LinkedScene + ":";
                    LinkedSceneNameTextBlock.Text = args.sceneFileName;
                    break;

                case Mode.AlignWithExistingModel:
                    LinkedSceneBlock.Visibility = HostApp.IsPluginSupportSwitchbackLink(appId) ? Visibility.Visible : Visibility.Collapsed;
                    LinkedSceneBlock.Visibility = Visibility.Visible;
                    LinkTypeLabel.Visibility = Visibility.Visible;
                    ModelCoordinatesTypeTextBlock.Visibility = Visibility.Visible;
                    LinkedSceneNameTextBlock.Visibility = Visibility.Visible;
                    SceneChangeButton.Visibility = args.showSceneChangeButton ? Visibility.Visible : Visibility.Collapsed;
                    PositioningBlock.Visibility = Visibility.Collapsed;

                    LinkTypeLabel.Content = LocResources.Resources.Coordinates + ":";
                    ModelCoordinatesTypeTextBlock.Text = LocResources.Resources.AlignWithExistingModel;
                    LinkedSceneNameTextBlock.Text = args.sceneFileName;
                    break;

                case Mode.UseThisModelsCoordinates:
                    LinkedSceneBlock.Visibility = HostApp.IsPluginSupportSwitchbackLink(appId) ? Visibility.Visible : Visibility.Collapsed;
                    LinkedSceneBlock.Visibility = Visibility.Visible;
                    LinkTypeLabel.Visibility = Visibility.Visible;
                    ModelCoordinatesTypeTextBlock.Visibility = Visibility.Visible;
                    LinkedSceneNameTextBlock.Visibility = Visibility.Collapsed;
                    SceneChangeButton.Visibility = args.showSceneChangeButton ? Visibility.Visible : Visibility.Collapsed;
                    // Positioning is offered only when the host supports it and there are at least
                    // two items; with a single item there is nothing to choose, so the block stays
                    // collapsed.
                    PositioningBlock.Visibility = HostApp.IsPluginSupportPositioning(appId) && PositioningComboBox.Items != null && PositioningComboBox.Items.Count > 1 ? 
                        Visibility.Visible : Visibility.Collapsed;

                    LinkTypeLabel.Content = LocResources.Resources.Coordinates + ":";
                    ModelCoordinatesTypeTextBlock.Text = LocResources.Resources.UseThisModelsCoordinates;
                    break;

                // Only these two blocks are changed; the other controls keep their state from XAML
                // or from an earlier Show.
                case Mode.None:
                    LinkedSceneBlock.Visibility = Visibility.Collapsed;
                    PositioningBlock.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// A preview that arrives after the tab has answered is ignored, because answer is then
        /// null.
        /// </summary>
        public void SetPreview(BitmapImage bitmapImage)
        {
            if (answer != null)
            {
                LinkPreview.Source = bitmapImage;
                LinkPreviewDef.Visibility = Visibility.Collapsed;
                LinkPreview.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Closing the window answers like OK, with the current positioning selection, unless an
        /// answer was already given.
        /// </summary>
        internal void OnWindowClosed()
        {
            ClearAndInvokeAnswer(false, false, PositioningComboBox.SelectedIndex);
        }

        void LinkChangeButton_OnClick(object sender, EventArgs e)
        {
            // Reports positioning index 0 instead of the combo selection.
            ClearAndInvokeAnswer(true, false, 0);
        }

        void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            ClearAndInvokeAnswer(false, false, PositioningComboBox.SelectedIndex);
        }

        void SceneChangeButton_OnClick(object sender, RoutedEventArgs e)
        {
            ClearAndInvokeAnswer(false, true, PositioningComboBox.SelectedIndex);
        }

        /// <summary>
        /// The callback is copied to a local and the field is cleared before the call, so a second
        /// click, or a close triggered from inside the callback, finds null and does nothing.
        /// </summary>
        void ClearAndInvokeAnswer(bool changeLink, bool changeScene, int selectedPositioningTypeIndex)
        {
            if (answer != null)
            {
                var answer = this.answer;
                this.answer = null;
                answer(changeLink, changeScene, selectedPositioningTypeIndex);
            }
        }
    }
}
