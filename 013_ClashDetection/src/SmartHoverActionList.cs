/*
 * Keeps an ordered, doubly linked list of menu buttons with one shared highlighted item, so an
 * entry can be reached by mouse hover or the Up/Down arrows and triggered by click or Enter. Each
 * wrapper subscribes to its button's click and hover events and reports hover start and end back
 * to the list, which moves the highlight. Consume feeds input to the arrow consumer and then the
 * Enter trigger. Owners call ResetSelection when their menu closes and Clear to drop every item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using ui6;


public class SmartHoverActionList : IConsumer
{
    private ButtonWrapper firstItem;
    private ButtonWrapper lastItem;

    private SelectionHolder<ButtonWrapper> selection;
    private List<TriggerData> triggers;
    private UpDownArrowsConsumer arrowsConsumer;

    public SmartHoverActionList()
    {
        selection = new SelectionHolder<ButtonWrapper>();
        InitHotkeys();
    }

    public void Add(SmartHoverTextButton button, Action callback)
    {
        // Each wrapper subscribes to its button's events until Clear unsubscribes it, so
        // adding the same button twice makes one click run both callbacks.
        ButtonWrapper wrapper = new ButtonWrapper(button, callback, SetSelectionTo, TryResetSelectionFrom);
        if (firstItem == null)
        {
            firstItem = lastItem = wrapper;
        }
        else
        {
            lastItem.Next = wrapper;
            wrapper.Prev = lastItem;
            lastItem = wrapper;
        }
    }

    /// <summary>
    /// Index counts from the head. 0 makes the wrapper the new first item, and for A,B,C an index
    /// of 1 places it between A and B. An index past the end appends it and logs an error.
    /// </summary>
    public void Insert(int index, SmartHoverTextButton button, Action callback)
    {
        ButtonWrapper wrapper = new ButtonWrapper(button, callback, SetSelectionTo, TryResetSelectionFrom);
        if (firstItem == null)
        {
            firstItem = lastItem = wrapper;
            Debug.LogError("Trying to insert with index into empty list - inserted as first item instead");
            return;
        }

        if (index == 0)
        {
            wrapper.Next = firstItem;
            firstItem.Prev = wrapper;
            firstItem = wrapper;
        }
        else
        {
            int counter = 0;
            ButtonWrapper curr = firstItem;
            // Walks at most index steps and stops early at the tail; counter then shows whether
            // the target position exists.
            while (counter < index && curr.Next != null)
            {
                counter++;
                curr = curr.Next;
            }

            if (counter < index)
            {
                curr.Next = wrapper;
                wrapper.Prev = curr;
                lastItem = wrapper;
                Debug.LogError("Trying to insert with index into shorter list - inserted as last item instead");
            }
            else
            {
                // curr has a predecessor here, because index is at least 1 and counter reached it,
                // so curr.Prev is not null.
                wrapper.Prev = curr.Prev;
                wrapper.Prev.Next = wrapper;
                wrapper.Next = curr;
                curr.Prev = wrapper;
            }
        }
    }

    public void ResetSelection()
    {
        selection.Set(null);
    }

    public void Clear()
    {
        ButtonWrapper curr = firstItem;
        while (curr != null)
        {
            ButtonWrapper next = curr.Next;
            // Links are broken so old wrappers do not keep each other alive, and their button
            // subscriptions are removed.
            curr.Next = curr.Prev = null;
            curr.Detach();
            curr = next;
        }
        firstItem = lastItem = null;
        selection.Set(null);
    }

    public int GetItemCount()
    {
        int result = 0;
        ButtonWrapper curr = firstItem;
        while (curr != null)
        {
            result++;
            curr = curr.Next;
        }
        return result;
    }

    /// <summary>
    /// Counts items whose button GameObject is active, whether or not the button is interactable.
    /// </summary>
    public int GetVisibleItemCount()
    {
        int result = 0;
        for (ButtonWrapper curr = firstItem; curr != null; curr = curr.Next)
        {
            if (curr.IsVisible)
            {
                result++;
            }
        }
        return result;
    }

    private void SetSelectionTo(ButtonWrapper item)
    {
        selection.Set(item);
    }

    /// <summary>
    /// Clears the highlight only if the item leaving hover is the current one, so a late exit from
    /// an item already replaced, for example by an arrow key, keeps the new highlight.
    /// </summary>
    private void TryResetSelectionFrom(ButtonWrapper item)
    {
        if (selection.current == item)
        {
            selection.Set(null);
        }
    }

    #region Hotkeys

    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        triggers.Add(new TriggerData("Enter", HandleEnter, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        arrowsConsumer = new UpDownArrowsConsumer();
        arrowsConsumer.HandleArrow += ArrowsConsumer_HandleArrow;
    }

    private void ArrowsConsumer_HandleArrow(bool isDown, IReusableData inputData)
    {
        // With nothing highlighted, Down starts at the first item and Up at the last.
        if (selection.current == null)
        {
            selection.Set(isDown ? firstItem : lastItem);
        }
        else
        {
            // Otherwise hidden or non-interactable items are skipped in the arrow's direction, and
            // at either end the highlight stays put. Example: in A,B,C with A highlighted and B
            // disabled, Down highlights C; Down again keeps C.
            ButtonWrapper newItem = isDown ? selection.current.Next : selection.current.Prev;
            while (newItem != null && !newItem.IsActive)
            {
                newItem = isDown ? newItem.Next : newItem.Prev;
            }
            if (newItem != null)
            {
                selection.Set(newItem);
            }
        }
    }

    private void HandleEnter()
    {
        // Enter triggers the highlighted item only while its button is shown and interactable.
        if ((selection.current != null) && (selection.current.IsActive))
        {
            selection.current.HandleEnter();
        }
    }

    /// <summary>
    /// Arrow keys are handled before the Enter trigger within the same input.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        arrowsConsumer.Consume(inputData);
        Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
        log.Add("Action List");
        arrowsConsumer.Fill(log);
        TriggerData.Fill(log, triggers, true);
    }
    #endregion

    /// <summary>
    /// Links one button to the list. It holds the prev/next links, applies the selected look
    /// through Select, and calls the list back on hover and click.
    /// </summary>
    private class ButtonWrapper : ISelectable
    {
        private SmartHoverTextButton button;
        private Action onClick;
        private Action<ButtonWrapper> onBeginHover;
        private Action<ButtonWrapper> onEndHover;

        public ButtonWrapper Prev { get; set; }
        public ButtonWrapper Next { get; set; }
        public bool IsVisible => button.IsVisible;
        public bool IsActive => button.IsActive;

        public bool IsSelected { get; private set; }

        public ButtonWrapper(SmartHoverTextButton button, Action onClick, Action<ButtonWrapper> onBeginHover, Action<ButtonWrapper> onEndHover)
        {
            this.button = button;
            this.onClick = onClick;
            this.onBeginHover = onBeginHover;
            this.onEndHover = onEndHover;
            button.OnClick += Button_OnClick;
            button.OnBeginHover += Button_OnBeginHover;
            button.OnEndHover += Button_OnEndHover;
        }

        public void Select(bool state)
        {
            IsSelected = state;
            button.SetSelected(state);
        }

        public void Detach()
        {
            button.OnClick -= Button_OnClick;
            button.OnBeginHover -= Button_OnBeginHover;
            button.OnEndHover -= Button_OnEndHover;
        }

        /// <summary>
        /// Runs the same callback as a mouse click, so keyboard and pointer trigger an entry the
        /// same way.
        /// </summary>
        public void HandleEnter()
        {
            onClick?.Invoke();
        }

        private void Button_OnClick()
        {
            onClick?.Invoke();
        }

        private void Button_OnBeginHover()
        {
            onBeginHover?.Invoke(this);
        }

        private void Button_OnEndHover()
        {
            onEndHover?.Invoke(this);
        }
    }
}
