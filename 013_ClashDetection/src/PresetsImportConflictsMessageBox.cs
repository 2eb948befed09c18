/*
 * Walks the user through preset import conflicts one at a time, offering update, keep both or skip
 * for each. Open stores the list and completion callback, resets the choice to update, and shows
 * the first conflict. OK resolves the current conflict, or every remaining one when the
 * apply-to-rest toggle is on, then advances. When the list runs out or the user cancels, the box
 * hides and calls OnFinished. While visible it consumes all input.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using ui.common;
using UnityEngine;

public class PresetsImportConflictsMessageBox : MonoBehaviour, IToggleConsumer
{
    public enum State { UPDATE, KEEP_BOTH, SKIP }

    public interface IConflict : IGotName
    {
        void Resolve(State state);
    }

    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    Element presetNameLbl;

    [SerializeField]
    ToggleButton updateTgl;
    [SerializeField]
    ToggleButton keepBothTgl;
    [SerializeField]
    ToggleButton skipTgl;

    [SerializeField]
    iGUIElement applyToggleContainer;
    [SerializeField]
    ToggleButton aplyForRemainingConflictsTgl;
    [SerializeField]
    Element aplyForRemainingConflictsLabel;

    [SerializeField]
    Element cancelBtn;
    [SerializeField]
    Element okBtn;

    State current;
    int currentConflict;

    List<IConflict> conflicts = new List<IConflict>();

    /// <summary>
    /// Passed to iGUIHelper.RegisterIGUIMsg in Awake, and IsVisible updates it together with the
    /// container.
    /// </summary>
    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    bool IsVisible
    {
        set
        {
            container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }

    public bool IsActive
    {
        get { return container.enabled; }
    }

    Action OnFinished;

    private void Awake()
    {
        updateTgl.clickCallback += UpdateTgl_clickCallback;
        keepBothTgl.clickCallback += KeepBothTgl_clickCallback;
        skipTgl.clickCallback += SkipTgl_clickCallback;
        aplyForRemainingConflictsTgl.clickCallback += AplyForRemainingConflictsTgl_clickCallback;

        cancelBtn.clickCallback += CancelBtn_clickCallback;
        okBtn.clickCallback += OkBtn_clickCallback;

        iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
    }

    /// <summary>
    /// ShowConflict(0) indexes the list directly, so the list must hold at least one conflict.
    /// </summary>
    public void Open(List<IConflict> conflicts, Action OnFinished)
    {
        this.conflicts = conflicts;
        this.OnFinished = OnFinished;

        SetState(State.UPDATE);
        aplyForRemainingConflictsTgl.CurrentState = 0;
        ShowConflict(0);
        IsVisible = true;
    }

    private void OkBtn_clickCallback()
    {
        if (aplyForRemainingConflictsTgl.IsOn)
        {
            
            // Starts at currentConflict, so conflicts already resolved are not resolved again.
            // With 5 conflicts and the toggle on at index 1, indices 1 to 4 receive the current
            // choice.
            for (int i = currentConflict; i < conflicts.Count; i++)
            {
                conflicts[i].Resolve(current);
            }

            IsVisible = false;

            if (OnFinished != null)
                OnFinished();
        }
        else
        {
            // The choice in current carries over to the next conflict, because SetState runs only
            // in Open and from the toggles.
            conflicts[currentConflict].Resolve(current);

            int nextConflict = currentConflict + 1;
            if (nextConflict < conflicts.Count)
            {
                ShowConflict(nextConflict);
            }
            else
            {

                IsVisible = false;

                if (OnFinished != null)
                    OnFinished();
            }
        }
    }

    /// <summary>
    /// Unresolved conflicts stay untouched, yet OnFinished is still called, the same callback used
    /// on completion.
    /// </summary>
    private void CancelBtn_clickCallback()
    {

        IsVisible = false;

        if (OnFinished != null)
            OnFinished();
    }


    private void ShowConflict(int indx)
    {
        currentConflict = indx;
        // The remaining count excludes the shown conflict. With 4 conflicts at index 1 it is 4 - 1
        // - 1 = 2.
        ShowConflict(conflicts[indx], conflicts.Count - indx - 1);
    }

    private void ShowConflict(IConflict conflict, int remaining)
    {
        presetNameLbl.Title = conflict.nameStr;
        RefreshNextConflictsCaption(remaining);
    }

    
    private void RefreshNextConflictsCaption(int conflicts)
    {
        // On the last conflict the apply-to-rest toggle is hidden, since no conflicts remain for
        // it to cover.
        applyToggleContainer.setEnabled(conflicts > 0);
        aplyForRemainingConflictsLabel.Title = String.Format(aux.UserText.DoThisForTheNextXConflicts, conflicts);
    }

    private void UpdateTgl_clickCallback()
    {
        SetState(State.UPDATE);
    }

    private void KeepBothTgl_clickCallback()
    {
        SetState(State.KEEP_BOTH);
    }

    private void SkipTgl_clickCallback()
    {
        SetState(State.SKIP);
    }

    /// <summary>
    /// Keeps the three toggles acting as a radio group, where only the one matching state shows 1.
    /// </summary>
    private void SetState(State state)
    {
        current = state;
        updateTgl.CurrentState = current == State.UPDATE ? 1 : 0;
        keepBothTgl.CurrentState = current == State.KEEP_BOTH ? 1 : 0;
        skipTgl.CurrentState = current == State.SKIP ? 1 : 0;
    }

    private void AplyForRemainingConflictsTgl_clickCallback()
    {
        aplyForRemainingConflictsTgl.Toggle();
    }

    public void Consume(IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("PresetsImportConflictsMessageBox");
    }
}
