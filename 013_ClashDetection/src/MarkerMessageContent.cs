/*
 * Edits a message made of attachment rows stacked above a multiline text field inside a scroll
 * view. AddAttach instantiates a row from a prefab, names it with a three-digit index prefix and
 * wires its edit and delete events. Removing rows renumbers the remaining names. Every change to
 * the row count or to the wrapped text height goes through RepositionContent, which recomputes the
 * text position, the scroll area height and the scroll offset, then raises OnContentRepositioned.
 * Clear removes all rows, optionally disposing their data.
 */
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using ui.text;
using UnityEngine;
using static vim.Marker;

public class MarkerMessageContent : MonoBehaviour
{
    [SerializeField]
    private MarkerMessageAttach attachPrefab;
    [SerializeField]
    private MultilineField text;
    [SerializeField]
    private iGUIElement attachesContainer;
    [SerializeField]
    private iGUIScrollView scroll;

    private float lastTextHeight;

    public List<MarkerMessageAttach> attaches { get; private set; }

    public event Action OnContentRepositioned;
    public event Action OnEnterPressed;
    public event Action<Attach> OnEditButtonPressed;

    /// <summary>
    /// The attaches list is created here, so rows can only be added after Awake. The Enter key is
    /// forwarded as OnEnterPressed.
    /// </summary>
    void Awake()
    {
        attaches = new List<MarkerMessageAttach>();
        text.valueChangeCallback += OnMessageTextChanged;
        text.enterKeyCallback += TextControl =>
        {
            if (OnEnterPressed != null)
            {
                OnEnterPressed();
            }
        };
    }

    void Start()
    {
        // The scroll view's passive flag follows a static observer's visibility notifications.
        IGUIMsgWithScroll_VisibilityObserver.OnChangedS += (bool isPassive) =>
        {
            scroll.passive = isPassive;
        };
        MainBottomToolbarExpanderer.Instance.OnValidateWasFired += UpdateLayout;
        UpdateLayout();
    }

    private void UpdateLayout()
    {
    }

    public bool isTextFocused()
    {
        return text.Focused;
    }

    public void SetFocusOnText()
    {
        text.focus();
    }

    public void UnfocusText()
    {
        text.unFocus();
    }

    public enum eAttachType
    {
        PDF,
        PHOTO,
        IMG
    }

    /// <summary>
    /// Pairs an attachment with its kind. The kind decides whether the edit button stays enabled.
    /// </summary>
    public class Attach
    {
        public AttachmentComment attach;
        public eAttachType type;

        public Attach(AttachmentComment attach, eAttachType type)
        {
            this.attach = attach;
            this.type = type;
        }
    }

    /// <summary>
    /// Focus returns to the text after adding, so typing continues below the new row.
    /// </summary>
    public void AddAttach(Attach attachEnvelope)
    {
        MarkerMessageAttach msgAttach = CreateAttachObject(attachEnvelope);
        attaches.Add(msgAttach);
        RepositionContent();
        SetFocusOnText();
    }

    private MarkerMessageAttach CreateAttachObject(Attach attachEnvelope)
    {
        GameObject attachGO = GameObject.Instantiate(attachPrefab.gameObject);
        MarkerMessageAttach attach = attachGO.GetComponent<MarkerMessageAttach>();
        // The prefix is the row's position at creation time. For example, with two rows present,
        // "Attach" becomes "002.Attach".
        attachGO.name = String.Format("{0:000}.{1}", attaches.Count, attachGO.name);
        attachGO.transform.parent = attachesContainer.transform;
        attach.Init(attachEnvelope);
        attach.editClicked += () =>
        {
            if (OnEditButtonPressed != null)
                OnEditButtonPressed(attachEnvelope);
        };
        // Only IMG and PHOTO attachments are editable, so PDF rows have their edit button
        // disabled.
        if (!CanEdit(attachEnvelope))
        {
            attach.DisableEditButton();
        }
        // The closure captures the row itself, so deleting removes exactly that row even after the
        // list is renumbered.
        attach.deleteClicked += () => { OnAttachDeleteClicked(attach); };

        return attach;
    }

    private bool CanEdit(Attach attachEnvelope)
    {
        if (attachEnvelope.type == eAttachType.IMG || attachEnvelope.type == eAttachType.PHOTO)
        {
            return true;
        }
        return false;
    }

    public void SetText(string str)
    {
        if (str == null)
        {
            str = String.Empty;
        }
        text.Value = str;
    }

    public string GetText()
    {
        return text.Value;
    }

    public float areaHeight
    {
        get
        {
            return scroll.areaHeight;
        }
    }

    /// <summary>
    /// This is the fixed height of one attachment row. The text field starts below Count times this
    /// value.
    /// </summary>
    const int ATTACH_HEIGHT = 39;

    public void Clear(bool disposeData)
    {
        // The loop walks backwards because each removal shrinks the list. Repositioning is passed
        // as false and done once at the end, instead of once per row.
        for (int i = attaches.Count - 1; i >= 0; --i)
        {
            RemoveAttachElement(attaches[i], disposeData, false);
        }
        text.Value = string.Empty;
        Reposition();
    }

    private void OnAttachDeleteClicked(MarkerMessageAttach attach)
    {
        RemoveAttachElement(attach, true, true);
    }

    /// <summary>
    /// This only acts on rows still in the list and logs an error otherwise. The row is detached
    /// before Destroy because Unity destroys objects at the end of the frame. Detaching first takes
    /// it out of the container right away, before the reposition.
    /// </summary>
    private void RemoveAttachElement(MarkerMessageAttach attach, bool dispose, bool reposition)
    {
        if (attaches.Remove(attach))
        {
            if(dispose)
            {
                attach.Dispose();
            }
            attach.transform.parent = null;
            GameObject.Destroy(attach.gameObject);
            if (reposition)
            {
                Reposition();
            }
        }
        else
        {
            Debug.LogError("attach not found");
        }
    }

    private void Reposition()
    {
        RepositionAttaches();
        RepositionContent();
    }

    /// <summary>
    /// This replaces the four-character "NNN." prefix with the current index. For example, after
    /// "000.Attach" is removed, "001.Attach" becomes "000.Attach".
    /// </summary>
    private void RepositionAttaches()
    {
        var startIndex = 4;
        for (int i = 0; i < attaches.Count; i++)
        {
            var oldName = attaches[i].gameObject.name;
            attaches[i].gameObject.name = string.Format("{0:000}.{1}", i, oldName.Substring(startIndex));
        }
        attachesContainer.refreshRect();
    }

    /// <summary>
    /// Layout is only redone when the wrapped text height actually changes, not on every keystroke.
    /// </summary>
    private void OnMessageTextChanged(TextControl text)
    {
        GUIContent content = new GUIContent(text.Value);
        float height = text.Style.CalcHeight(content, text.getAbsoluteRectNonScaled().width);
        if (lastTextHeight != height)
        {
            lastTextHeight = height;
            RepositionContent();
        }
    }

    /// <summary>
    /// With three rows, the text sits at y = 117. Its height is the wrapped text height plus 17,
    /// and the scroll area is the sum of the two.
    /// </summary>
    private void RepositionContent()
    {
        float totalHeight = 0f;
        float curY = 0f;

        if (attaches.Any())
        {
            curY += attaches.Count * ATTACH_HEIGHT;
        }

        text.setY(curY);
        totalHeight += curY;

        GUIContent content = new GUIContent(text.Value);
        float height = text.Style.CalcHeight(content, text.getAbsoluteRectNonScaled().width);
        height += 17;
        text.setHeight(height);
        totalHeight += height;

        var oldHeight = scroll.areaHeight;
        scroll.areaHeight = totalHeight;
        // The scroll position moves by the same amount the area grew or shrank. For example, an
        // area that grows from 200 to 240 moves the view down by 40.
        scroll.setVerticalScrollPosition(scroll.scrollPosition.y + (totalHeight - oldHeight));

        if (OnContentRepositioned != null)
        {
            OnContentRepositioned();
        }
    }
}
