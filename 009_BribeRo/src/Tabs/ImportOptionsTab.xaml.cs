/*
 * Fills the import options form from ExportParams and, on OK, Cancel or window close, writes the
 * form back into the same ExportParams and hands it to the stored Answer callback once. Show must
 * run first: it stores the parameters and callback and sets up visibility per host app and per
 * point-cloud import. FillImportParamsFromForm reads which controls are visible and uses that to
 * decide how to store texture choices. Linear and angular unit captions and conversions come from
 * integer registry values. The origin position is kept in feet in the parameters and shown in the
 * user's linear unit.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using amazon.lib;
using static BribeRo.Tabs.OptionsTabs;
using vim;

namespace BribeRo.Tabs
{
    public partial class ImportOptionsTab
    {

        #region Private Members

        /// <summary>
        /// Pending callback from Show. It is set to null before the call, so each Show produces at
        /// most one answer.
        /// </summary>
        internal AnswerDelegate Answer;
        /// <summary>
        /// Parameters received in Show. They are read to fill the form and then overwritten from
        /// the form before every answer.
        /// </summary>
        ExportParams _importParams;
        /// <summary>
        /// Kept from the last Show so the origin link can copy it into the origin boxes later.
        /// </summary>
        Vector3d? farSceneOffset;
        /// <summary>
        /// Takes the localized title on the first Show only. It is then passed by ref to
        /// ShowConfigDiff on every Show.
        /// </summary>
        string initialTitleContent;


        #endregion

        #region Constructors

        public ImportOptionsTab()
        {
            InitializeComponent();
        }

        #endregion

        /// <summary>
        /// Maps the stored registry integer to a unit: 0 and 3 give feet, 1 gives meters, 2 gives
        /// millimeters. Any other value is logged and treated as feet.
        /// </summary>
        static Units GetLinearUnits()
        {
            var decimalDisplayKeyValue = Register.GetIntRegistryValue("LinearUnits_h296641101");

            switch (decimalDisplayKeyValue)
            {
                case 0:
                case 3: return Units.FEET;
                case 1: return Units.METERS;
                case 2: return Units.MILLIMETERS;

                default:
                    DorviLin.SLog.Write(string.Format("Unknown value from LinearUnitsKey : {0}", decimalDisplayKeyValue));
                    return Units.FEET;
            }
        }

        /// <summary>
        /// Multiplies each component by the scale for the current linear unit. With scale s, (1, 2,
        /// 3) becomes (s, 2s, 3s). ConvertFromFeets divides by the same s, so converting one way
        /// and back returns the inputs while the registry value stays the same.
        /// </summary>
        internal static Vector3d ConvertToFeets(double x, double y, double z)
        {
            var toFeetScale = ralveto.Utils.GetToFeetUnitsScale(GetLinearUnits());
            return new Vector3d(x * toFeetScale, y * toFeetScale, z * toFeetScale);
        }

        internal static Vector3d ConvertFromFeets(Vector3d originFeets)
        {
            var toFeetScale = ralveto.Utils.GetToFeetUnitsScale(GetLinearUnits());
            return new Vector3d(originFeets.x / toFeetScale, originFeets.y / toFeetScale, originFeets.z / toFeetScale);
        }

        /// <summary>
        /// Scalar form of the vector conversion above. It reads the registry again on each call.
        /// </summary>
        internal static double ConvertFromFeets(double v)
        {
            var toFeetScale = ralveto.Utils.GetToFeetUnitsScale(GetLinearUnits());
            return v / toFeetScale;
        }

#pragma warning disable SA1600 // Elements should be documented
        /// <summary>
        /// Uses the same registry value as GetLinearUnits. For an unknown value it returns an empty
        /// string, so the origin label reads with empty parentheses, for example "Origin position
        /// ()".
        /// </summary>
        internal static string GetLinearUnitsCaption()
        {
            var decimalDisplayKeyValue = Register.GetIntRegistryValue("LinearUnits_h296641101");

            switch (decimalDisplayKeyValue)
            {
                case 0:
                case 3: return "ft";
                case 1: return "m";
                case 2: return "mm";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Order matters here: _importParams is assigned before any control reads it, and the
        /// visibility of TexturesBlock set here later decides how FillImportParamsFromForm stores
        /// the texture choice.
        /// </summary>
        internal void Show(ShowArgs args, AnswerDelegate answer)
        {
            // 0 gives "radians" and 1 gives "degrees". Any other value gives an empty caption, so
            // the label becomes " about vector".
            static string GetAngularUnitsCaption()
            {
                var decimalDisplayKeyValue = Register.GetIntRegistryValue("AngularUnits_h2644871698");

                switch (decimalDisplayKeyValue)
                {
                    case 0: return "radians";
                    case 1: return "degrees";
                    default: return string.Empty;
                }
            }
#pragma warning restore SA1600 // Elements should be documented

            PointCloudDistance.UpdateNames();

            // Casts AppCad to DorviLin.AppCommon to read its config type. Every host-specific
            // branch below is keyed on the resulting id.
            var appShareId = AppShareGUIMaster.HostAppId(((DorviLin.AppCommon)args.AppCad).config.type);

            _importParams = args.ExportParams;
            Answer = answer;

            initialTitleContent ??= LocResources.Resources.ImportOptions;
            ExportOptionsTab.ShowConfigDiff(appShareId, Title, ref initialTitleContent);
            OkButton.Content = LocResources.Resources.Menu_ImportIssue;

            ImportOptionsBlock.Visibility = Visibility.Visible;
            ImportProjectNameLabel.Text = args.ExportTo;
            ImportProjectNameLabel.ToolTip = args.ExportTo;

            ImportFileName.Text = args.AppCad.documentActive;
            ImportFileName.ToolTip = args.AppCad.documentActive;
            ImportOptionsFileBlock.Visibility = Visibility.Visible;

            OriginPositionLabel.Content = LocResources.Resources.OriginPosition + " (" + GetLinearUnitsCaption() + ")";
            AboutVectorLabel.Content = GetAngularUnitsCaption() + " about vector";

            if (args.farSceneOffset.HasValue)
            {
                RecommendedImportOriginBlock.Visibility = Visibility.Visible;

                RecommendedImportOriginX.Text = args.farSceneOffset.Value.x.ToString("f2", CultureInfo.CurrentUICulture);
                RecommendedImportOriginY.Text = args.farSceneOffset.Value.y.ToString("f2", CultureInfo.CurrentUICulture);
                RecommendedImportOriginZ.Text = args.farSceneOffset.Value.z.ToString("f2", CultureInfo.CurrentUICulture);
            }
            else
            {
                RecommendedImportOriginBlock.Visibility = Visibility.Collapsed;
            }

            farSceneOffset = args.farSceneOffset;

            // Revit gets a three-way texture combo box. Other hosts get a single check box.
            if (appShareId == HostApp.Id.Revit)
            {
                ImportTexturesCheckBox.Visibility = Visibility.Collapsed;
                TexturesBlock.Visibility = Visibility.Visible;
                // Maps the parameters to a combo box entry: render_appearance off gives
                // NoTextures, on with TextureDefinitionAsset gives high resolution, and on without
                // it gives standard. FillImportParamsFromForm applies the reverse mapping.
                if (_importParams.render_appearance)
                {
                    if (_importParams.exportFlags.HasFlag(ExportParams.ExportFlags.TextureDefinitionAsset))
                        TexturesComboBox.SelectedItem = Textures.TextureNames.HighResolutionTextures;
                    else
                        TexturesComboBox.SelectedItem = Textures.TextureNames.StandardTextures;
                }
                else
                {
                    TexturesComboBox.SelectedItem = Textures.TextureNames.NoTextures;
                }
            }
            else
            {
                TexturesBlock.Visibility = Visibility.Collapsed;
                // The texture check box is hidden when the host does not support render appearance
                // or when this is a point-cloud import. Its checked state is still set and is
                // still read back on answer.
                ImportTexturesCheckBox.Visibility = !HostApp.IsPluginSupportRenderAppearence(appShareId) || args.IsPointCloudImport ? Visibility.Collapsed : Visibility.Visible; ;
                ImportTexturesCheckBox.IsChecked = _importParams.render_appearance;
            }

            // The units block appears only for point-cloud imports on hosts that support unit
            // settings. The combo box index is the stored units value itself.
            UnitsBlock.Visibility = HostApp.IsPluginSupportUnitsSettings(appShareId) && args.IsPointCloudImport
                ? Visibility.Visible
                : Visibility.Collapsed;
            UnitsComboBox.SelectedIndex = _importParams.units;

            PointCloudBlock.Visibility = !args.IsPointCloudImport ? Visibility.Collapsed : Visibility.Visible;
            PointCloudQualityComboBox.SelectedIndex = PointCloudDistance.GetClosestDistanceIndex(_importParams.pointCloudDistance);

            // When both single-line blocks are shown, their labels get the same minimum width.
            if (UnitsBlock.Visibility == Visibility.Visible && PointCloudBlock.Visibility == Visibility.Visible)
            {
                UnitsLabel.MinWidth = 60;
                PointCloudLabel.MinWidth = 60;
            }

            ImportOptionsCoordinatesBlock.Visibility = HostApp.IsPluginSupportCoordSettings(appShareId) ? Visibility.Visible : Visibility.Collapsed;

            // origin_position is stored in feet and shown in the current linear unit.
            // FillImportParamsFromForm converts back with ConvertToFeets.
            var p = ConvertFromFeets(_importParams.origin_position);
            ImportOriginX.Text = p.x.ToString(CultureInfo.CurrentUICulture);
            ImportOriginY.Text = p.y.ToString(CultureInfo.CurrentUICulture);
            ImportOriginZ.Text = p.z.ToString(CultureInfo.CurrentUICulture);

            ImportRotation.Text = _importParams.origin_angle.ToString(CultureInfo.CurrentUICulture);

            var rotationVector = _importParams.rotationVector;
            ImportRotationX.Text = rotationVector.x.ToString(CultureInfo.CurrentUICulture);
            ImportRotationY.Text = rotationVector.y.ToString(CultureInfo.CurrentUICulture);
            ImportRotationZ.Text = rotationVector.z.ToString(CultureInfo.CurrentUICulture);
        }

        #region Event Handlers

        /// <summary>
        /// Cancel still copies the form into the parameters before reporting false, so the callback
        /// receives the edited values.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                var answer = Answer;

                Answer = null;
                FillImportParamsFromForm();
                answer.Invoke(false, _importParams, false);
            }
        }

        /// <summary>
        /// Only OK calls updateProductInfo, after the form values are copied in and before the
        /// callback reports true.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                var answer = Answer;

                Answer = null;
                FillImportParamsFromForm();

                _importParams.updateProductInfo(false);

                answer.Invoke(true, _importParams, false);
            }
        }

        #endregion

        /// <summary>
        /// Closing the window reports null rather than false. If OK or Cancel has already answered,
        /// Answer is null and nothing happens.
        /// </summary>
        internal void ImportOptions_WindowClosed()
        {
            if (Answer != null)
            {
                var answer = Answer;

                Answer = null;

                FillImportParamsFromForm();

                answer.Invoke(null, _importParams, false);
            }
        }

        /// <summary>
        /// Rewrites the box with the parsed number in the current UI culture. Text that does not
        /// parse becomes "0", because TryParse leaves the value at 0 on failure.
        /// </summary>
        void Coordinate_LostFocus(object sender, RoutedEventArgs e)
        {
            if(e.Source is not TextBox textBox)
                return;

            double.TryParse(textBox.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var coordinate);
            textBox.Text = coordinate.ToString(CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Also called from each answer path.
        /// </summary>
        internal void FillImportParamsFromForm()
        {
            _importParams.model3d = true;
            if(TexturesBlock.Visibility == Visibility.Visible)
            {
                // Any selection other than NoTextures turns render_appearance on. Only
                // HighResolutionTextures sets TextureDefinitionAsset, and every other selection
                // clears it.
                _importParams.render_appearance = Textures.TextureNames.NoTextures.CompareTo(TexturesComboBox.SelectedItem) != 0;
                if (Textures.TextureNames.HighResolutionTextures.CompareTo(TexturesComboBox.SelectedItem) == 0)
                    _importParams.exportFlags |= ExportParams.ExportFlags.TextureDefinitionAsset;
                else
                    _importParams.exportFlags &= ~(ExportParams.ExportFlags.TextureDefinitionAsset);
            }
            else
            {
                _importParams.render_appearance = ImportTexturesCheckBox.IsChecked == true;
            }
            // These fields are overwritten the same way every time, whatever the form shows.
            _importParams.point_cloud = false;
            // Reads the distance at the selected index. The stored value is therefore whatever the
            // list holds at that index, which can differ from the value passed in to Show.
            _importParams.pointCloudDistance = PointCloudDistance.GetByIndex(PointCloudQualityComboBox.SelectedIndex);
            _importParams.view = null;
            _importParams.view_uuid = null;
            _importParams.units = UnitsComboBox.SelectedIndex;

            // A box that does not parse contributes 0, so a blank X gives an origin of (0, y, z)
            // before conversion to feet.
            double.TryParse(ImportOriginX.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var originX);
            double.TryParse(ImportOriginY.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var originY);
            double.TryParse(ImportOriginZ.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var originZ);
            _importParams.origin_position = ConvertToFeets(originX, originY, originZ);

            // The angle is parsed as float because origin_angle receives a float here.
            float.TryParse(ImportRotation.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var rotation);
            _importParams.origin_angle = rotation;

            double.TryParse(ImportRotationX.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var rotationVectorX);
            double.TryParse(ImportRotationY.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var rotationVectorY);
            double.TryParse(ImportRotationZ.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var rotationVectorZ);
            _importParams.rotationVector = new Vector3d(rotationVectorX, rotationVectorY, rotationVectorZ);

            _importParams.show_editor = DevelopementShowEditorCheckBox.IsChecked == true;
            _importParams.show_do_import = DevelopementShowDoImportCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Copies the far scene offset into the origin boxes with two decimals, the same text shown
        /// in the recommended origin block. If no offset was given, the click is only logged.
        /// </summary>
        private void OriginPositionValue_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if(farSceneOffset != null)
            {
                Vector3d offset = (Vector3d)farSceneOffset;
                ImportOriginX.Text = offset.x.ToString("f2", CultureInfo.CurrentUICulture);
                ImportOriginY.Text = offset.y.ToString("f2", CultureInfo.CurrentUICulture);
                ImportOriginZ.Text = offset.z.ToString("f2", CultureInfo.CurrentUICulture);
            }
            else
            {
                Log.Write("OriginPositionValue_RequestNavigate: farSceneOffset is null");
            }
        }
    }
}
