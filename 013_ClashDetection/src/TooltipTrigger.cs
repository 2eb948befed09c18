/*
 * Delays a tooltip until the pointer rests over this UI element, then shows it through the shared
 * TooltipManager. Pointer enter starts a per-frame polling coroutine and pointer exit or disabling
 * stops it. Any pointer movement hides the tooltip and restarts the wait. The showingToolTip flag
 * is kept in step with the manager, so Show and Hide calls stay paired.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections;

public class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Handle of the polling coroutine, or null when none runs, kept so the coroutine can be
    /// stopped.
    /// </summary>
    private Coroutine routine;
    private bool showingToolTip;

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Stopping first means a repeated enter never leaves two polling loops running.
        StopRoutine();
        routine = StartCoroutine(CheckForMouse());
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        StopRoutine();
    }

    private void OnDisable()
    {
        // A tooltip still on screen is hidden when the element goes away.
        StopRoutine();
    }

    void StopRoutine()
    {
        if (showingToolTip)
            HideTooltip();

        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }
    }

    private IEnumerator CheckForMouse()
    {
        float delay = aux.PlatformHelper.TooltipDelay;
        float untilShow = delay;
        Vector2 lastMousePos = aux.UnityHelpers.uiMousePosition;

        while (true)
        {
            Vector2 mousePos = aux.UnityHelpers.uiMousePosition;
            // Approximately keeps float noise from counting as movement.
            bool mouseIsMoving = !Mathf.Approximately(mousePos.x, lastMousePos.x) || !Mathf.Approximately(mousePos.y, lastMousePos.y);
            lastMousePos = mousePos;

            if (mouseIsMoving)
            {
                untilShow = delay;
                if (showingToolTip)
                    HideTooltip();
            }

            if(!showingToolTip && !mouseIsMoving)
            {
                // With a delay of 0.5 s at 60 fps, about 30 still frames pass before showing.
                untilShow -= Time.deltaTime;
                if (untilShow <= 0)
                {
                    Canvas canvas = GetComponentInParent<Canvas>();
                    RectTransform rect = transform as RectTransform;
                    // The pointer must still be inside the rect and the canvas enabled; otherwise
                    // polling ends.
                    if (rect != null && VRManager.RectangleContainsScreenPoint(rect, Input.mousePosition) && canvas != null && canvas.enabled)
                    {
                        ShowTooltip(aux.UnityHelpers.uiMousePosition);
                    }
                    else
                    {
                        StopRoutine();
                    }
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// Subclasses override this to supply the tooltip text.
    /// </summary>
    protected virtual string GetText()
    {
        return string.Empty;
    }

    private void ShowTooltip(Vector3 position)
    {
        showingToolTip = true;
        aux.Singleton<TooltipManager>.Instance.Show(GetText(), position);
    }

    private void HideTooltip()
    {
        showingToolTip = false;
        aux.Singleton<TooltipManager>.Instance.Hide();
    }
}
