/*
 * A list item that shows only a button. Create and Release toggle its GameObject and the existence
 * flag. SetPosition places it vertically. The button's click is re-raised as OnClick. Every hover,
 * drag and drop query returns false, and the input and dropdown hooks do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using ui6;
using UnityEngine.UI;
using input2;

public class PresetEditorAddPropBtn : MonoBehaviour, PropsHelper.IProp, PropsHelper.IGestureDragHandler, IDrawableCustomHeight {

    [SerializeField] RectTransform rectTransform;
    [SerializeField] Button btn;
    public bool IsViewExist {
        get {
            return _isViewerExist;
        }
    }
    
    public bool isFiltered { get;  set; }
    
    public event System.Action OnClick;
    bool _isViewerExist;
    [SerializeField] float _height;

    public float height {
        get {
            return _height;
        }
    }
    /// <summary>
    /// The listener is added once, in Awake, so OnClick subscribers are reached without rewiring
    /// the button.
    /// </summary>
    private void Awake() {
        btn.onClick.AddListener(OnClick_Handler);
    }
    void OnClick_Handler() {
        OnClick?.Invoke();
    }
    public void Create(Transform parent) {
        gameObject.SetActive(true);
        _isViewerExist = true;
    }
    public void Release() {
        gameObject.SetActive(false);
        _isViewerExist = false;
    }

    public void SetPosition(float x, float y) {
        // The x argument is ignored. y is negated because anchoredPosition grows upward, so a list
        // offset of 50 puts the button at -50.
        rectTransform.anchoredPosition = new Vector2(0, -y);
    }

    /// <summary>
    /// The item reports false for every hover, drag and drop query below.
    /// </summary>
    public bool ConsumeHover(Vector2 mouse) {
        return false;
    }

    public bool ConsumeDragStart(Vector2 mousePos, Vector2 delta) {
        return false;
    }

    public bool ConsumeDrag(Vector2 mouse, Vector2 delta) {
        return false;
    }

    public bool ConsumeDrop(Vector2 mouse) {
        return false;
    }
    
    public void EndDrag() {
    }

    public void ConsumeInput(IReusableData inputData) {
    }

    public void GetActiveDropdownGesturesHandlers(List<RectTransform> list) {
    }
}
