/*
 * Unity component that exposes the picker's scene references through a singleton and sets sizes
 * once in Awake according to the global tablet flag. SetIsVisible enables or disables only the
 * canvas, leaving the GameObject and its scripts active.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui6;
using ui5;

public class SearchSetPickerView : MonoBehaviour {

    public static SearchSetPickerView Instance {
        get {
            return Singleton<SearchSetPickerView>.Instance;
        }
    }

    public Canvas canvas;
    public SearchSetPickerElementMain RowPrefab;
    public SearchSetPickerIconElement IconLayerPrefab;
    public Transform IconsParent;
    public RectTransform content;
    public ScrollRect scrollRect;
    public ScrollRect iconScrollRect;
    public Button btnSelect;
    public Button btnCancel;
    public Button noWhereClickArea;
    public SimpleFilterViewImpl5 Filter;
    [SerializeField]
    private LayoutElement bottomMenu;
    public GUIGesturesHandler5 GestureHandler;

    private void Awake() {
        RowPrefab.CreatePool();
        bottomMenu.minHeight = GlobalObservers.Is_Tablet.Value ? 49 : 41;
        RefreshBtnRTByPlatform(btnSelect);
        RefreshBtnRTByPlatform(btnCancel);
    }

    /// <summary>
    /// The select and cancel buttons both get the same width and height for the current platform;
    /// the sizes are not updated if the flag changes later.
    /// </summary>
    private void RefreshBtnRTByPlatform(Button btn) {
        var newSize = new Vector2(GlobalObservers.Is_Tablet.Value ? 73: 67,
           GlobalObservers.Is_Tablet.Value ? 30 : 24);
        (btn.transform as RectTransform).sizeDelta = newSize;
    }

    public void SetIsVisible(bool value) {
        this.canvas.enabled = value;
    }

}
