using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using iGUI;

/// <summary>
/// The project's helpers over iGUI elements: visibility through the container chain, the
/// registry of visible popups, draw order by name, layers, and positions that iGUI would read as
/// fractions.
/// </summary>
public static class iGUIHelper
{
    static readonly List<IGetEventedProperty<bool>> popups = new List<IGetEventedProperty<bool>>();
    static readonly EventedProperty<bool> _hasVisiblePopup = new EventedProperty<bool>(false);
    static readonly Regex orderPrefix = new Regex("^[0-9]+_");

    /// <summary>
    /// True while any registered popup (iGUI or UI5) is visible.
    /// </summary>
    public static IGetEventedProperty<bool> hasVisiblePopup => _hasVisiblePopup;

    /// <summary>
    /// Registers an iGUI popup by its visibility; msg marks a message popup, client names its
    /// owner (kept for the log).
    /// </summary>
    public static void RegisterIGUIMsg(IGetEventedProperty<bool> visibleProp, bool msg = false, object client = null)
    {
        Register(visibleProp);
    }

    public static void RegisterUI5Msg(this IGetEventedProperty<bool> visibleProp)
    {
        Register(visibleProp);
    }

    static void Register(IGetEventedProperty<bool> visibleProp)
    {
        if (visibleProp == null || popups.Contains(visibleProp))
        {
            return;
        }
        popups.Add(visibleProp);
        visibleProp.OnChanged += value => RefreshHasVisiblePopup();
        RefreshHasVisiblePopup();
    }

    static void RefreshHasVisiblePopup()
    {
        _hasVisiblePopup.Value = popups.Any(p => p.Value);
    }

    /// <summary>
    /// The element and every container above it are enabled and active.
    /// </summary>
    public static bool IsVisible(this iGUIElement element)
    {
        for (var current = element; current != null; current = current.container)
        {
            if (!current.enabled || !current.gameObject.activeInHierarchy)
            {
                return false;
            }
        }
        return element != null;
    }

    public static bool IsNullOrWhiteSpace(string value)
    {
        return string.IsNullOrEmpty(value) || value.Trim().Length == 0;
    }

    /// <summary>
    /// Siblings are drawn in the order of their names: the object's name gets the order as its
    /// prefix ("1_Panel"), replacing an earlier one.
    /// </summary>
    public static void RenameByOrder(GameObject go, int order)
    {
        go.name = order + "_" + orderPrefix.Replace(go.name, string.Empty);
    }

    /// <summary>
    /// The layer the element is drawn on: its own, or that of the nearest container that sets one.
    /// </summary>
    public static int Layer(iGUIElement element)
    {
        for (var current = element; current != null; current = current.container)
        {
            if (current.layer != 0)
            {
                return current.layer;
            }
        }
        return 0;
    }

    /// <summary>
    /// iGUI reads a coordinate from 0 to 1 as a fraction of the container: a pixel position in
    /// that range is set to 0.
    /// </summary>
    public static void CheckPositionForSmallVaules(ref Vector2 position)
    {
        position.x = SnapSmall(position.x, 0f);
        position.y = SnapSmall(position.y, 0f);
    }

    /// <summary>
    /// As CheckPositionForSmallVaules, but a position moved away from 0 by the delta steps over
    /// the fraction range instead of going back to 0.
    /// </summary>
    public static void CheckDeltaPositionForSmallVaules(ref Vector2 position, Vector2 delta)
    {
        position.x = SnapSmall(position.x, delta.x);
        position.y = SnapSmall(position.y, delta.y);
    }

    /// <summary>
    /// Lays a thin element along the segment p1-p2: as long as the segment, its thickness kept, turned
    /// about its top-left corner so that its middle line runs from p1 to p2.
    /// </summary>
    public static void SetLinePosition(iGUIElement line, Vector2 p1, Vector2 p2)
    {
        var d = p2 - p1;
        var length = d.magnitude;
        var thickness = line.positionAndSize.height;
        var topLeft = length > 0f ? p1 + new Vector2(d.y, -d.x) / length * (thickness / 2f) : p1;
        CheckPositionForSmallVaules(ref topLeft);
        line.rotation = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        // A length up to 1 would read as a fraction of the container.
        line.setPositionAndSize(new Rect(topLeft, new Vector2(Mathf.Max(length, 1.01f), thickness)));
    }

    static float SnapSmall(float value, float delta)
    {
        if (value == 0f || Mathf.Abs(value) > 1f)
        {
            return value;
        }
        return Mathf.Sign(delta) == Mathf.Sign(value) && delta != 0f ? Mathf.Sign(value) * 1.01f : 0f;
    }

    /// <summary>
    /// The first touch of the frame, when there is one.
    /// </summary>
    public static bool Touch(out TouchInput.Touch touch)
    {
        if (TouchInput.touchCount > 0)
        {
            touch = TouchInput.GetTouch(0);
            return true;
        }
        touch = default(TouchInput.Touch);
        return false;
    }

    public static void SetScrollsContainerPassive(this iGUIScrollView scrollView, bool passive)
    {
        scrollView.passive = passive;
    }
    /// <summary>
    /// A chat element's status line: "Pending" while its comment (or one of its attachments) is not
    /// posted yet, hidden once it is.
    /// </summary>
    public static void RefreshStatusText(iGUILabel statusText, bool isPending)
    {
        statusText.label.text = isPending ? aux.UserText.Pending : string.Empty;
        statusText.setEnabled(isPending);
    }

    /// <summary>
    /// A comment not posted yet shows the delivering animation while the cloud is reachable, and the
    /// offline border while it is not; a posted comment shows neither.
    /// </summary>
    public static void RefreshDeliveredAndOfflineBorders(vim.Marker.Comment comment, iGUIElement offlineBorder, StatusAnimator deliveredStatus)
    {
        bool pending = comment != null && !comment.isPosted;
        bool online = amazon.lib.Web.IsConnected == true;
        offlineBorder.setEnabled(pending && !online);
        if (pending && online)
        {
            if (!deliveredStatus.IsVisible())
                deliveredStatus.ShowAndStartAnimation();
        }
        else
        {
            deliveredStatus.StopAnimation();
            deliveredStatus.Hide();
        }
    }
}
