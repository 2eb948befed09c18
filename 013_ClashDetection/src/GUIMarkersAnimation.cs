/*
 * Arranges up to five side panels in a row of 256-wide slots that fill from the right, and resizes
 * a shared container as panels come and go. Show and Hide pick a slot from each panel's order
 * value and shift the other slot entries. A coroutine then places the affected panels and changes
 * the container width by 256. The spaces list holds this layout, and animationRunning rejects new
 * requests while a placement runs. Callbacks chain requests, which is how ShowAll and HideAll
 * handle several panels in turn.
 */
using System.Collections;
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using System.Linq;
using System;

public class GUIMarkersAnimation : MonoBehaviour
{
    /// <summary>
    /// The values run 0, 1, 2, then 4, 5, 6, because INFO is set to 4.
    /// </summary>
    public enum ePanel
    {
        NONE,
        LIST,
        CHAT,
        INFO = 4,
        FILTERS,
        FILTERS_2
    }

    /// <summary>
    /// order picks the slot: panels with a lower order sit further right, and a panel with an equal
    /// order is replaced.
    /// </summary>
    [Serializable]
    public class AnimPanel
    {
        public ePanel type;
        public iGUIElement container;
        public int order;
    }

    [SerializeField] private List<AnimPanel> panels = new List<AnimPanel>();
    [SerializeField] private iGUIElement container;

    /// <summary>
    /// Awake creates five slots. Index 4 is the rightmost, and filled entries stay together at the
    /// right end with nulls to their left, which VisiblePanelsCount and IsVisibleMoreThanOne rely
    /// on.
    /// </summary>
    [NonSerialized] private List<AnimPanel> spaces;

    /// <summary>
    /// While this is true, Show and Hide return at once without firing events or callbacks.
    /// </summary>
    private bool animationRunning = false;
    private const float animationTime = 1;
    private const float deltaAnimationTimeAll = 0.5f;

    private void Awake()
    {
        int count = 5;
        spaces = new List<AnimPanel>(count);
        for (int i = 0; i < count; ++i)
            spaces.Add(null);
    }

    public event Action<ePanel> OnPanelShowed;
    public event Action<ePanel> OnPanelHidden;

    #region SERIALIZE FOR EDITOR CALLS
        
    /// <summary>
    /// Inspector triggers: setting one of these makes the next Update call the matching method once
    /// and then reset the field.
    /// </summary>
    [SerializeField] private ePanel panelToShow;
    [SerializeField] private ePanel panelToHide;
    [SerializeField] private bool showAll;
    [SerializeField] private bool hideAll;

    private void Update()
    {
        if (panelToShow != ePanel.NONE)
        {
            Show(panelToShow);
            panelToShow = ePanel.NONE;
        }
        if (panelToHide != ePanel.NONE)
        {
            Hide(panelToHide);
            panelToHide = ePanel.NONE;
        }

        if (showAll)
        {
            showAll = false;
            ShowAll();
        }
        if (hideAll)
        {
            hideAll = false;
            HideAll();
        }
    }

    #endregion

    public void SetVisibleAsDefault(ePanel type)
    {
        // Overwrites the rightmost slot at x 0, with no width change and no event. If no
        // configured panel has the type, GetPanel returns null and the setX call throws.
        int indx = spaces.Count - 1;
        spaces[indx] = GetPanel(type);
        spaces[indx].container.setX(0);
    }

    public bool IsVisible(ePanel type)
    {
        return GetPanelIndx(type) != -1;
    }

    public int VisiblePanelsCount()
    {
        // Finds the first empty slot from the right. With slots 3 and 4 filled, spaces[2] is null,
        // so the result is 4 - 2 = 2.
        for (int i = 4; i >= 0; --i)
            if (spaces[i] == null)
                return 4 - i;
        return 5;
    }

    public bool IsMaximumPanelsVisible()
    {
        return IsVisible(ePanel.FILTERS) && IsVisible(ePanel.LIST) && IsVisible(ePanel.CHAT) && IsVisible(ePanel.INFO);
    }

    public bool IsVisibleMoreThanOne()
    {
        // With at most five slots filled from the right, slot 3 is only occupied when two or more
        // panels are visible.
        return spaces[3] != null;
    }

    public void Show(ePanel type, Action callback = null)
    {
        Show(type, animationTime, callback);
    }

    public void Hide(ePanel type, Action callback = null)
    {
        Hide(type, animationTime, callback);
    }

    public void ShowAll(Action onFinish = null)
    {
        // Each Show completes its placement and callback within the call, so the next Show in the
        // chain finds animationRunning already cleared.
        Show(ePanel.INFO, deltaAnimationTimeAll, () =>
        {
            Show(ePanel.FILTERS, deltaAnimationTimeAll, () =>
            {
                Show(ePanel.CHAT, deltaAnimationTimeAll, onFinish);
            });
        });
    }

    public void HideAll(Action onFinish = null)
    {
        // Hiding a panel that is not visible still runs its callback, so the chain always reaches
        // onFinish.
        Hide(ePanel.INFO, deltaAnimationTimeAll, () =>
        {
            Hide(ePanel.FILTERS, deltaAnimationTimeAll, () =>
            {
                Hide(ePanel.FILTERS_2, deltaAnimationTimeAll, () =>
                {
                    if (IsVisible(ePanel.CHAT))
                        Hide(ePanel.CHAT, deltaAnimationTimeAll, onFinish);
                    else
                    {
                        if (onFinish != null)
                            onFinish();
                    }
                });
            });
        });
    }

    private void Show(ePanel type, float time, Action onFinish = null)
    {
        // Also used when the panel is already visible, so OnPanelShowed fires in that case too.
        Action pOnFinish = () =>
        {
            if (OnPanelShowed != null)
                OnPanelShowed(type);
            if (onFinish != null)
                onFinish();
        };

        if (animationRunning)
            return;

        if (GetPanelIndx(type) != -1)
        {
            if (pOnFinish != null) pOnFinish();
            return;
        }

        AnimPanel panelToShow = GetPanel(type);
        bool again = false;

        // Stops at the first filled slot from the right whose order is equal to or greater than
        // the new one. With order 2 in slot 3 and order 1 in slot 4, a panel of order 3 reaches
        // the empty slot 2 and falls through to the append case.
        for (int i = spaces.Count - 1; i >= 0; --i)
        {
            if (spaces[i] == null) break;

            // Equal order means a swap: the slot count stays the same, so the width is untouched,
            // and the old panel is disabled once MovePanel finishes.
            if (spaces[i].order == panelToShow.order)
            {
                iGUIElement exchongeContainer = spaces[i].container;

                iGUIHelper.RenameByOrder(exchongeContainer.gameObject, 0);
                iGUIHelper.RenameByOrder(panelToShow.container.gameObject, 1);
                if (i + 1 < spaces.Count)
                    iGUIHelper.RenameByOrder(spaces[i + 1].container.gameObject, 2);

                panelToShow.container.setX(exchongeContainer.rect.x + 256);
                panelToShow.container.setEnabled(true);
                spaces[i] = panelToShow;

                Action pPOnFinish = () =>
                {
                    exchongeContainer.setEnabled(false);
                    if (pOnFinish != null)
                        pOnFinish();
                };
                StartCoroutine(MovePanel(panelToShow, i, time, pPOnFinish));
                again = true;
                break;
            }
            else if (spaces[i].order > panelToShow.order)
            {
                // Greater order means slots 1 to i move one step left, so the new panel lands at i
                // with the higher-order panel to its left.
                RenameAllPanelsForDrawOrder(2);

                iGUIHelper.RenameByOrder(panelToShow.container.gameObject, 1);

                panelToShow.container.setX(spaces[i].container.rect.x);
                panelToShow.container.setEnabled(true);
                for (int j = 1; j <= i; ++j)
                    spaces[j - 1] = spaces[j];
                spaces[i] = panelToShow;


                Action pPOnFinish = () =>
                {
                    if (pOnFinish != null)
                        pOnFinish();
                };
                StartCoroutine(ChangeWidthWhileRightPanelsFixed(256, i, time, pPOnFinish));
                again = true;
                break;
            }
        }

        if (!again)
        {
            RenameAllPanelsForDrawOrder(2);

            iGUIHelper.RenameByOrder(panelToShow.container.gameObject, 1);

            panelToShow.container.setX(0);
            panelToShow.container.setEnabled(true);
            // Nothing matched, so the panel takes the rightmost empty slot, which is the left end
            // of the row. Only the slots from indx + 1 onward are repositioned.
            int indx = spaces.FindLastIndex(p => p == null);
            spaces[indx] = panelToShow;

            Action pPOnFinish = () =>
            {
                if (pOnFinish != null)
                    pOnFinish();
            };
            StartCoroutine(ChangeWidthWhileRightPanelsFixed(256, indx + 1, time, pPOnFinish));
        }
    }

    private void Hide(ePanel type, float time, Action onFinish = null)
    {
        Action pOnFinish = () =>
        {
            if (OnPanelHidden != null)
                OnPanelHidden(type);
            if (onFinish != null)
                onFinish();
        };

        if (animationRunning)
            return;

        int indx = GetPanelIndx(type);
        if (indx == -1)
        {
            if (pOnFinish != null) pOnFinish();
            return;
        }

        AnimPanel toHide = spaces[indx];

        RenameAllPanelsForDrawOrder(2);

        iGUIHelper.RenameByOrder(toHide.container.gameObject, 1);

        // The slots shift right over the hidden one only after placement, so positions are
        // computed from the layout before removal.
        Action pPOnFinish = () =>
        {
            for (int i = indx; i >= 1; --i)
                spaces[i] = spaces[i - 1];
            spaces[0] = null;
            toHide.container.setEnabled(false);

            if (pOnFinish != null)
                pOnFinish();
        };
        // Starts at indx + 1 because the hidden panel keeps its place and is only disabled.
        StartCoroutine(ChangeWidthWhileRightPanelsFixed(-256, indx + 1, time, pPOnFinish));
    }

    #region MOVING PANELS
    private IEnumerator MovePanel(AnimPanel panel, int toIndx, float time, Action onFinish = null)
    {
        // All work happens before the first yield, so StartCoroutine finishes this during the
        // call.
        animationRunning = true;

        int indx = spaces.FindLastIndex(p => p == null) + 1;
        // The offset is measured from the leftmost filled slot. With slots 3 and 4 filled and
        // toIndx 4, xTo = (4 - 3) * 256 = 256.
        float xTo = (toIndx - indx) * 256;
        panel.container.setPositionSilent(new Vector2(xTo, panel.container.positionAndSize.y));
        container.refreshRect();

        animationRunning = false;
        if (onFinish != null)
            onFinish();
        yield break;
    }

    private IEnumerator ChangeWidthWhileRightPanelsFixed(float deltaTo, int indx, float time, Action onFinish = null)
    {
        animationRunning = true;

        bool hide = deltaTo < 0;
        float startWidth = container.rect.width;

        SetXWhileRightPanelsFixed(startWidth, hide, deltaTo, indx);

        animationRunning = false;
        if (onFinish != null)
            onFinish();
        yield break;
    }

    private void SetXWhileRightPanelsFixed(float startWidth, bool hide, float delta, int indx)
    {
        float delta2 = delta;
        // delta2 is 256 for a show and 256 - 256 = 0 for a hide.
        if (hide)
            delta2 = 256 + delta;

        // Counts slots from the first filled one to the end, which is the number of filled slots.
        int countNull = spaces.Count - spaces.FindIndex(p => p != null);

        for (int i = indx; i < spaces.Count; ++i)
        {
            // Example: with one panel in slot 4, showing another fills slot 3 and passes indx 4.
            // countNull is 2, so xTo = 256 + (4 + 2 - 5 - 1) * 256 = 256. Hiding slot 3 of those
            // two gives delta2 0 and xTo 0 for slot 4.
            float xTo = delta2 + (i + countNull - spaces.Count - 1) * 256;
            // Negative results are raised to 2 as well.
            if (xTo < 2 && xTo != 0)
                xTo = 2; //current width of the border between panels is 2
            spaces[i].container.setPositionSilent(new Vector2(xTo, spaces[i].container.positionAndSize.y));
        }

        // Uses the raw delta, measured from the width read before placement.
        container.setWidth(startWidth + delta);
    }
    #endregion

    #region HELPERS

    private void RenameAllPanelsForDrawOrder(int n)
    {
        // Every visible panel gets rank n, and callers then give the panel being shown or hidden
        // rank 1.
        for (int i = 0; i < spaces.Count; ++i)
            if (spaces[i] != null)
                iGUIHelper.RenameByOrder(spaces[i].container.gameObject, n);
    }

    private AnimPanel GetPanel(ePanel type)
    {
        // Returns the first configured entry with the type, or null.
        var result = from p in panels
                     where p.type == type
                     select p;
        return result.FirstOrDefault();
    }

    private int GetPanelIndx(ePanel type)
    {
        // Returns the slot index, or -1 if the panel is in no slot.
        return spaces.FindIndex(p => p != null && p.type == type);
    }
    #endregion
}
