/*
 * Keeps two layout roots below the top toolbar. Whenever the toolbar reports a possible visibility
 * change, the top margin becomes 33 if the toolbar is visible and 0 otherwise. The margin is
 * applied both as an iGUI margin and as a negative top offset on a RectTransform.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(SuperTopToolbar))]
public sealed class TopToolbarLayoutCorrector : MonoBehaviour
{
    [SerializeField] private iGUIElement iGUILayoutRoot;
    [SerializeField] private RectTransform ui5LayoutRoot;

    /// <summary>
    /// Starting at -1 means the first assignment, even of 0, always applies the layout.
    /// </summary>
    private int _top = -1;
    private SuperTopToolbar topToolBar;

    private int TopMargin
    {
        get => _top;
        set
        {
            if (_top == value) return;
            _top = value;

            var newMargin = iGUILayoutRoot.margin;
            newMargin.top = _top;
            iGUILayoutRoot.setMargin(newMargin);

            ui5LayoutRoot.offsetMax = new Vector2(0, -_top);
        }
    }

    private void Awake()
    {
        topToolBar = GetComponent<SuperTopToolbar>();
    }

    private void TopToolBar_OnVisibilityCouldOfChanged()
    {
        Refresh();
    }

    private void Start()
    {
        topToolBar.OnVisibilityCouldOfChanged += this.TopToolBar_OnVisibilityCouldOfChanged;
        Refresh();
    }

    private void Refresh(iGUIElement e)
    {
        Refresh();
    }

    private void Refresh()
    {
        TopMargin = topToolBar.IsVisible ? 33 : 0;
    }
}
