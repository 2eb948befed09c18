/*
 * Modal waiting window around an asynchronous load. Load shows the window and issues a fresh
 * token. Completion is delivered only if that token is still current, so a cancel or a newer Load
 * drops the stale result. The cancel area or Escape closes the window and calls onCanceled. While
 * active, the window takes all input.
 */
using aux;
using input2;
using loader;
using SI = input2.Strategy;
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class SimpleWaitingWindowLogic : IToggleConsumer
{
    SimpleWaitingWindowUI ui;
    List<TriggerData> triggers;
    private object requestToken;
    private Action onCanceled;

    /// <summary>
    /// OnChanged forwards every change to the UI toggle.
    /// </summary>
    private EventedProperty<bool> IsVisible = new EventedProperty<bool>(false);

    public SimpleWaitingWindowLogic()
    {
        this.ui = Singleton<SimpleWaitingWindowUI>.Instance;

        IsVisible.OnChanged += ChangeVisibility;
        ui.cancelElement.clickCallback += CancelHandler;

        this.triggers = new List<TriggerData>
        {
            TriggerData.Generate(ui.cancelElement, new HotKeyConfig(KeyCode.Escape))
        };

        iGUIHelper.RegisterIGUIMsg(IsVisible, false, this);
    }

    private void ChangeVisibility(bool visible) => ui.Toggle(visible);

    public void Load<DATA>(ILoader<DATA> process, Action<DATA> handler, Action onCanceled = null)
    {
        IsVisible.Value = true;

        this.onCanceled = onCanceled;
        requestToken = new object();

        // Captured so the completion can tell whether its own request is still the current one.
        object localRequestToken = requestToken;

        void Handler(DATA data)
        {
            // Example: Load A then Load B; A's completion holds A's token, which no longer
            // matches, so it is ignored.
            if (localRequestToken == requestToken)
            {
                Close();
                handler?.Invoke(data);
            }
        }

        process.Load(Handler);
    }

    private void CancelHandler()
    {
        // Copied first, because Close clears the field.
        var handler = onCanceled;

        Close();

        handler?.Invoke();
    }

    private void Close()
    {
        requestToken = null;
        IsVisible.Value = false;
        onCanceled = null;
    }

    public bool IsActive => IsVisible.Value;

    public void Consume(IReusableData inputData)
    {
        SI.Consume(inputData, triggers);
        // Triggers run first; then all remaining input is consumed.
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("SimpleWaitingWindow");

        TriggerData.Fill(log, triggers, true);
    }
}
