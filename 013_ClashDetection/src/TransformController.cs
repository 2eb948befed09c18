/*
 * Drives the transform dialog for one scene entity. OpenWithEntity copies the entity's unit
 * transform into a TransformData and fills the viewer's fields from it; on Apply the edited fields
 * are read back, saved through SceneProps and reported to undo/redo. The constructor wires the
 * buttons, unit labels, end-edit validation, Tab and Escape hotkeys, and input and gesture
 * blocking. currentData is the shared state that the refresh and read-back methods expect to be
 * set before they run. Per-frame work arrives through the viewer's OnUpdate and runs only while
 * IsActive.
 */
using System;
using aux;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using input2;

using settings;
using TransformWindow;

using UnityEngine;
using UnityEngine.UI;

public class TransformController : IToggleConsumer
{
    private TransformViewer viewer => TransformViewer.Instance;
    
    private Paramerters CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;
    /// <summary>
    /// Unit settings are read live, so formatting and parsing use whatever units are current at the
    /// moment of the call.
    /// </summary>
    UnitsEnum linearUnits => CurrentSettings.LinearUnits;
    AngularUnitsEnum angularUnits => CurrentSettings.AngularUnits;

    /// <summary>
    /// Edited transform of the open entity; replaced on each open and updated by
    /// RefreshCurrentDataByView before a save or before leaving to pick a point.
    /// </summary>
    private TransformData currentData;
    public bool IsActive { get; private set; }
    /// <summary>
    /// Tab order for TrySelectNextElement: origin X, Y, Z, then angle, then rotation axis X, Y, Z,
    /// then scale.
    /// </summary>
    private List<IMenuElement> hotKeysElements;
    private List<TriggerData> triggers;

    /// <summary>
    /// Handed to iGUIHelper.RegisterUI5Msg and set together with IsActive in SetIsVisible.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    /// <summary>
    /// Extra height added above the scene name's preferred text height; a preferred height of 40
    /// gives the layout a minHeight of 60.
    /// </summary>
    private float sceneLayoutTopPartSize = 20;

    /// <summary>
    /// Set by RefreshViewByCurrentData; the resize itself runs on the next Update while the window
    /// is active.
    /// </summary>
    private bool isSceneLayoutSizeDirty;

    public TransformController() {
        viewer.rotationAroundPointDropdown.OnSelectedCustomPoint += RotationAroundPointDropdown_OnSelectedCustomPoint;

        viewer.BtnApply.onClick.AddListener(Viewer_OnBtnApplyClicked);
        viewer.BtnCancel.onClick.AddListener(Viewer_OnBtnCancelClicked);
        viewer.BtnClose.onClick.AddListener(() => SetIsVisible(false));

        hotKeysElements = new List<IMenuElement>() {
			new InputFieldElement(viewer.OriginInputX),
            new InputFieldElement(viewer.OriginInputY),
            new InputFieldElement(viewer.OriginInputZ),
            new InputFieldElement(viewer.RotationInputDegrees),
            new InputFieldElement(viewer.RotationInputX),
            new InputFieldElement(viewer.RotationInputY),
            new InputFieldElement(viewer.RotationInputZ),
            new InputFieldElement(viewer.ScaleInput),
        };
        CurrentSettings.LinearUnitsChanged += CurrentSettings_LinearUnitsChanged;
        // Each handler is also called once directly, so the labels match the current units before
        // any change event fires.
        CurrentSettings_LinearUnitsChanged(CurrentSettings.LinearUnits);
        CurrentSettings.AngularUnitsChanged += CurrentSettings_AngularUnitsChanged;
        CurrentSettings_AngularUnitsChanged(CurrentSettings.AngularUnits);
        iGUIHelper.RegisterUI5Msg(VisibleProp);
        // Registers as an input blocker; Consume then receives input and swallows all of it while
        // the window is open.
        LSingleton<Input2>.Instance.RegisterBlocker(this);
        InitHotkeys();
        InitInputFieldCheck();
        LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Blocker, true );
        // The controller is not a MonoBehaviour, so it uses the viewer's Update for per-frame
        // layout work.
        viewer.OnUpdate += Update;
    }

    // ENTER POINT BY CLICK POSITION POINT DROPDOWN ITEM
    void RotationAroundPointDropdown_OnSelectedCustomPoint(bool custom_point)
    {
        // Picking a custom point hides the dialog, so the fields are first read into currentData
        // and captured as copyData. The pick callback stores the point, enables useRotationPoint
        // and reopens, while Escape reopens with the data unchanged. Hiding detaches the layout
        // handler and OpenWithData attaches it again.
        if(custom_point)
        {
			RefreshCurrentDataByView();
			var copyData = currentData;
			SetIsVisible(false);
            Action<Vector3> callback = point => {
				copyData.rotationPoint = point;
				copyData.useRotationPoint = true;
				OpenWithData(copyData);
            };
            Action escape_callback = () => OpenWithData(copyData);
            Singleton<Position3dPointMode>.Instance.Show(copyData.rotationPoint, callback, escape_callback);
        }
        else
        {
			// Fields are read first because RefreshViewByCurrentData rewrites every field from
			// currentData and would otherwise drop unsaved edits.
			RefreshCurrentDataByView();
            currentData.useRotationPoint = false;
            RefreshViewByCurrentData();
        }
    }

    void Update() {
        if(this.IsActive) {
            if(isSceneLayoutSizeDirty) {
                isSceneLayoutSizeDirty = false;
                RefreshSceneLayoutSize();
            }
        }
    }

    void InitInputFieldCheck() {
        viewer.OriginInputX.onEndEdit.AddListener( (value) => { ValidateOriginInputField( viewer.OriginInputX ); } );
        viewer.OriginInputY.onEndEdit.AddListener( (value) => { ValidateOriginInputField( viewer.OriginInputY ); } );
        viewer.OriginInputZ.onEndEdit.AddListener( (value) => { ValidateOriginInputField( viewer.OriginInputZ ); } );
        viewer.RotationInputDegrees.onEndEdit.AddListener( (value) => { ValidateDefaultInputField( viewer.RotationInputDegrees ); } );
        viewer.RotationInputX.onEndEdit.AddListener( (value) => { ValidateDefaultInputField( viewer.RotationInputX ); } );
        viewer.RotationInputY.onEndEdit.AddListener( (value) => { ValidateDefaultInputField( viewer.RotationInputY ); } );
        viewer.RotationInputZ.onEndEdit.AddListener( (value) => { ValidateDefaultInputField( viewer.RotationInputZ ); } );
        viewer.ScaleInput.onEndEdit.AddListener( (value) => { ValidateScaleComponent( viewer.ScaleInput ); } );
    }

    /// <summary>
    /// Only blank origin text is replaced, with 0; other text stays as typed, because
    /// OriginStringToOutputData parses origins later as lengths.
    /// </summary>
    void ValidateOriginInputField( InputField field ) {
        if(string.IsNullOrWhiteSpace( field.text )) {
            field.text = "0";
            return;
        }
    }

    void ValidateDefaultInputField( InputField field ) {
        // Normalizes the text by parsing it and writing it back, so unparsable input such as "abc"
        // becomes "0".
        var num = FloatParse( field.text );
        field.text = num.ToString();
    }

    void ValidateScaleComponent( InputField field ) {
        var num = FloatParse( field.text );
        // Scale is forced non-negative, so -2 becomes 2; unparsable text still becomes 0.
        num = Mathf.Abs(num);
        field.text = num.ToString();
    }

    private void CurrentSettings_AngularUnitsChanged(AngularUnitsEnum units)
    {
        viewer.TextAboutVector.text = (units == AngularUnitsEnum.Degrees ? UserText.Transform_Rotation_Deg : UserText.Transform_Rotation_Rad);
    }

    private void CurrentSettings_LinearUnitsChanged(UnitsEnum units)
    {
        viewer.TextOrigin.text = string.Format(UserText.Transform_Origin, UnitsConverter.GetCurrentUnitsSuffix(ralveto.db.AttribBase.ValueType.DoubleLength));
    }
    
    /// <summary>
    /// Parses with the current culture first. On failure, commas and dots are both replaced by the
    /// culture's decimal separator and the text is parsed once more. Under a comma culture "1.5"
    /// fails, becomes "1,5" and gives 1.5; under a dot culture "1,5" becomes "1.5". If both
    /// attempts fail the result is 0.
    /// </summary>
    float FloatParse(string text) {
	    var culture = System.Globalization.CultureInfo.CurrentCulture;
	    var style = System.Globalization.NumberStyles.Float;
	    var res = 0f;
	    if ( !float.TryParse( text, style, culture, out res ) ) {
		    text = text.Replace( ",", culture.NumberFormat.NumberDecimalSeparator );
		    text = text.Replace( ".", culture.NumberFormat.NumberDecimalSeparator );
		    float.TryParse( text, style, culture, out res );
	    }

	    return res;
    }


    /// <summary>
    /// Sets the origin field content types for the current units, takes a fresh TransformData from
    /// the entity's stored transform, subscribes the layout handler, fills the view and shows the
    /// window.
    /// </summary>
    public void OpenWithEntity(ralveto.Project.Props5.EntityID entity) {
        RefreshOriginInputFieldsContentType();
        var unitTransform = SceneProps.Instance.GetUnitTransform(entity);
        currentData = new TransformData(entity, unitTransform);
        currentData.OnIsAllowedCoordSystemAndUnitsChanged += RefreshCoorSystemAndUnitsLayout;

        RefreshViewByCurrentData();
        SetIsVisible(true);
    }

    // used by custom rotation point return workflow
    void OpenWithData(TransformData data) {
        // Reuses the given data as it is, so a picked point and the edits captured before leaving
        // are shown again; content types are not reset here.
        currentData = data;
        currentData.OnIsAllowedCoordSystemAndUnitsChanged += RefreshCoorSystemAndUnitsLayout;

        RefreshViewByCurrentData();
        SetIsVisible(true);
    }

    void RefreshOriginInputFieldsContentType() {
        viewer.OriginInputX.contentType = (linearUnits == UnitsEnum.Meters ? InputField.ContentType.Standard : InputField.ContentType.DecimalNumber);
        viewer.OriginInputY.contentType = (linearUnits == UnitsEnum.Meters ? InputField.ContentType.Standard : InputField.ContentType.DecimalNumber);
        viewer.OriginInputZ.contentType = (linearUnits == UnitsEnum.Meters ? InputField.ContentType.Standard : InputField.ContentType.DecimalNumber);
    }

    void SetIsVisible(bool value) {
        if(value) {
            HelperV5.HackRefreshCanvasPixelPerfect(viewer.gameObject);
        }

        IsActive = value;
        VisibleProp.Value = value;
        viewer.SetIsVisible(value);

        // Removing the handler on hide balances the subscription added by each open; the null
        // check covers a hide before any open.
        if (!value && currentData != null) {
            currentData.OnIsAllowedCoordSystemAndUnitsChanged -= RefreshCoorSystemAndUnitsLayout;
        }
    }
    

    void RefreshViewByCurrentData() {
        viewer.TextSceneName.text = currentData.Name;
        viewer.UnitsLayout.gameObject.SetActive(currentData.CanChangeUnits);
        viewer.UnitsDropdown.SetSelectedUnits(currentData.Data.units);

        viewer.rotationAroundPointDropdown.SetSelectedText(currentData.useRotationPoint);

        viewer.CoordinateSystemLayout.SetActive(currentData.CanChangeCoordinateSystem);

        // With no positionings, the dropdown gets one Project_origin entry with an identity
        // transform, so it always has a selection to read back.
        if ( currentData.Data.positionings?.Count > 0 ) {
            var currentPositioning = currentData.Data.FindCurrentPositioning();
            viewer.CoordinateSystemDropdown.BuildButtonList( currentData.Data.positionings );
            viewer.CoordinateSystemDropdown.SetSelectedPositioning( currentPositioning );
        } else {
            var currentPositioning = new vim.Positioning {
                Name = vim.PositioningType.Project_origin.ToString(),
                Transform = vim.Transform_d.CreateIdentity()
            };
            viewer.CoordinateSystemDropdown.BuildButtonList( new List<vim.Positioning> {currentPositioning } );
            viewer.CoordinateSystemDropdown.SetSelectedPositioning( currentPositioning );
        }

        FillOriginVector(currentData.Data.Origin);
        viewer.RotationInputDegrees.text = UnitsConverter.FormatAngleToString((double)currentData.Data.rotationAngle);
        FillRotationVectorViewWithVimVector3(currentData.Data.rotationVector);
        FillScaleVectorViewWithVimVector(currentData.Data.scale);


        isSceneLayoutSizeDirty = true; // SceneName Layout size is Dirty
    }

    /// <summary>
    /// Handler for currentData's change event; it only toggles the two optional sections and leaves
    /// field contents alone.
    /// </summary>
    void RefreshCoorSystemAndUnitsLayout() {
        viewer.UnitsLayout.gameObject.SetActive(currentData.CanChangeUnits);
        viewer.CoordinateSystemLayout.SetActive(currentData.CanChangeCoordinateSystem);
    }

    void RefreshSceneLayoutSize() {
        var preferedHeight = LayoutUtility.GetPreferredHeight(viewer.TextSceneName.rectTransform);
        var newHeight = preferedHeight + sceneLayoutTopPartSize;
        viewer.SceneNameLayout.minHeight = newHeight;
    }

    float ConvertTextValueToAngularData(string value)
    {
        var inputValue = FloatParse(value);
        switch (angularUnits)
        {
            default:
            case AngularUnitsEnum.Degrees:
                return inputValue;
            case AngularUnitsEnum.Radians:
                // rotationAngle is kept in degrees, so a radians entry of 1.5708 stores about 90.
                return inputValue / Mathf.Deg2Rad;
        }
    }

    vim.Vector3d GetConvertedOriginVimVector() {
        return new vim.Vector3d() {
            x = OriginStringToOutputData(viewer.OriginInputX.text),
            y = OriginStringToOutputData(viewer.OriginInputY.text),
            z = OriginStringToOutputData(viewer.OriginInputZ.text)
        };
    }

    /// <summary>
    /// Blank or unparsable text counts as 0; ValueDataParser reads the text as a length, not
    /// through FloatParse.
    /// </summary>
    double OriginStringToOutputData( string text ) {
        ValueData data = null;
        if(string.IsNullOrWhiteSpace( text )) {
            return 0.0;
        }

        if(!ValueDataParser.TryParseValue( text, ralveto.db.AttribBase.ValueType.DoubleLength, out data )) {
            return 0.0;
        }

        return data.Value.Double;
    }

    void FillOriginVector(vim.Vector3d vec) {
        var Units = CurrentSettings.LinearUnits;
        var precision_m = CurrentSettings.DecimalPrecision;
        var precision_f = CurrentSettings.FractionPrecision2;

        viewer.OriginInputX.text = UnitsConverter.FormatLengthToString( vec.x, Units, precision_m, precision_f).Item1;
        viewer.OriginInputY.text = UnitsConverter.FormatLengthToString( vec.y, Units, precision_m, precision_f).Item1;
        viewer.OriginInputZ.text = UnitsConverter.FormatLengthToString( vec.z, Units, precision_m, precision_f).Item1;
    }

    vim.Vector3 GetRotationVectorFromView()
    {
        return new vim.Vector3() {
            x = FloatParse(viewer.RotationInputX.text),
            y = FloatParse(viewer.RotationInputY.text),
            z = FloatParse(viewer.RotationInputZ.text)
        };
    }

    /// <summary>
    /// Axis components use float ToString in the current culture, which FloatParse reads back on
    /// the first attempt.
    /// </summary>
    void FillRotationVectorViewWithVimVector3(vim.Vector3 vec)
    {
        viewer.RotationInputX.text = vec.x.ToString();
        viewer.RotationInputY.text = vec.y.ToString();
        viewer.RotationInputZ.text = vec.z.ToString();
    }

    vim.Vector3 GetScaleVectorFromView()
    {
        // One uniform scale field feeds all three axes; a stored non-uniform scale is shown by its
        // x component and becomes uniform on the next Apply.
        var val = FloatParse( viewer.ScaleInput.text );
        return new vim.Vector3() {
            x = val,
            y = val,
            z = val
        };
    }

    void FillScaleVectorViewWithVimVector(vim.Vector3 vec)
    {
        viewer.ScaleInput.text = vec.x.ToString();
    }

    void Viewer_OnBtnApplyClicked()
    {
        // Fields are read into currentData before saving, and the window is hidden only
        // afterwards.
        SectionCutSave.ClearSection();
        RefreshCurrentDataByView();
        SaveCurrentData();
        SetIsVisible(false);

        Statistics.AddStat(vim.StatActionType.TransformOpen);
    }

    void RefreshCurrentDataByView() {
        currentData.Data.units = viewer.UnitsDropdown.selectedValue;

        var selectedPositioning = viewer.CoordinateSystemDropdown.selectedPositioning;
        // A name that matches a PositioningType member is stored as that type, and any other name
        // becomes Custom; the name is kept either way. The Project_origin placeholder therefore
        // maps back to Project_origin.
        if (Enum.TryParse<vim.PositioningType>(selectedPositioning.Name, out var type)) {
            currentData.Data.positioning_type = type;
            currentData.Data.positioning_name = selectedPositioning.Name;
        } else {
            currentData.Data.positioning_type = vim.PositioningType.Custom;
            currentData.Data.positioning_name = selectedPositioning.Name;
        }

        currentData.Data.Origin = GetConvertedOriginVimVector();
        currentData.Data.rotationAngle = ConvertTextValueToAngularData(viewer.RotationInputDegrees.text);
        currentData.Data.rotationVector = GetRotationVectorFromView();
        currentData.Data.scale = GetScaleVectorFromView();
    }

    void SaveCurrentData() {
        using(ralveto.Utils.LogStopwatch.New( "Apply UnitTransform changes" )) {
            // The prior transform is fetched before SetUnitTransform. Data goes in by ref and is
            // read afterwards as newData, so undo records whatever the setter left there. The
            // rotation point is passed only when useRotationPoint is set.
            var oldData = SceneProps.Instance.GetUnitTransform(currentData.CurrentEntity);
            var result = SceneProps.Instance.SetUnitTransform( currentData.CurrentEntity, ref currentData.Data, currentData.useRotationPoint ? currentData.rotationPoint : null );
            if(!result.IsOk) {
                Debug.LogError( result );
            }
            var newData = currentData.Data;
            V50.UndoRedo3D.Instance.NotifyGonnaChangeTrasform( currentData.CurrentEntity, oldData, newData );
        }
    }

    void Viewer_OnBtnCancelClicked()
    {
        SetIsVisible(false);
    }

    /// <summary>
    /// Adapts an InputField to IMenuElement for Tab navigation; focus and active state are read
    /// directly from the field.
    /// </summary>
    private class InputFieldElement : IMenuElement {
        
        InputField field;

        public bool IsSelected => this.field.isFocused;
        /// <summary>
        /// Uses activeSelf, so a field whose parent is inactive still counts as active for Tab.
        /// </summary>
        public bool IsActive => this.field.gameObject.activeSelf;

        public InputFieldElement( InputField field ) {
            this.field = field;
        }

        public void Select() {
            field.Select();
        }
        public void Deselect() {
            field.DeactivateInputField();
        }
    }

    public interface IMenuElement {
        bool IsActive { get; }
        bool IsSelected { get; }
        void Select();
        void Deselect();
    }

    /// <summary>
    /// Tab moves focus and Escape closes; both are matched through Strategy.Consume inside Consume,
    /// so they fire only while the window is open.
    /// </summary>
    void InitHotkeys() {
        triggers = new List<TriggerData>();

        triggers.Add( new TriggerData( "Select next inputField", TrySelectNextElement
                    , new[] {
                        new HotKeyConfig( KeyCode.Tab, HotkeyOptions.FullMatch_Blocker_NotLetter )
                    } )
        );
        triggers.Add( new TriggerData( "Close window", EscKeyHandler
                    , new[] {
                        new HotKeyConfig( KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter )
                    } )
        );
    }

    void EscKeyHandler() {
        SetIsVisible( false );
    }

    /// <summary>
    /// While the window is open, input goes to the three dropdowns and then the hotkeys, and is
    /// then fully consumed so nothing behind the window reacts. While it is hidden, input passes
    /// through untouched.
    /// </summary>
    public void Consume(IReusableData inputData) {
        if(this.IsActive) {
            viewer.CoordinateSystemDropdown.Consume( inputData );
            viewer.UnitsDropdown.Consume( inputData );
            viewer.rotationAroundPointDropdown.Consume( inputData );
            Strategy.Consume( inputData, triggers );
            inputData.ConsumeAllData();
        }
    }

    void TrySelectNextElement() {
        // Finds the focused field and moves to the next active one, wrapping around: with field 7
        // focused the search starts at 0. If no other field is active, focus returns to the same
        // field. With nothing focused, the first field is selected.
        for(var i = 0; i < hotKeysElements.Count; i++) {
            if(hotKeysElements[i].IsSelected) {
                hotKeysElements[i].Deselect();
                var nextId = (i + 1) % hotKeysElements.Count;
                while ( hotKeysElements[nextId].IsActive == false && nextId != i ) {
                    nextId = (nextId + 1) % hotKeysElements.Count;
                }

                hotKeysElements[nextId].Select();
                return;
            }
        }

        hotKeysElements[0].Select();
    }

    public void Fill(Input2Log log) {
    }

    public IGestureHandler GetBlocker()
    {
        return viewer.gestureHandler;
    }
}
