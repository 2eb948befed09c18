/*
 * Shows a progress panel for ruler work, with a percentage label, a slider and a cancel button.
 * Awake registers the panel as an input blocker, and its Consume swallows all input. Changing
 * Visible also updates the top toolbar flag and notifies RulerWindow, which hides the bottom
 * toolbar. Cancel hides the panel first and then raises GuiCancelEvent.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;
using input2;

public class RulerProgressGUI : MonoBehaviour, IToggleConsumer, IConsumer
{

    public event Action GuiCancelEvent = delegate { };

    [SerializeField]
    Canvas canvas;
    [SerializeField]
    Button cancel;
    [SerializeField]
    Text percent;
    [SerializeField]
    Slider slider;

    void Awake()
    {
        cancel.onClick.AddListener(HandleCancel);
        LSingleton<Input2>.Instance.RegisterBlocker(this);
    }

    public bool Visible
    {
        get
        {
            // When no canvas is assigned, visibility is the GameObject's active state.
            if (canvas == null)
            {
                return this.gameObject.activeSelf;
            }

            return canvas.enabled;
        }

        set
        {
            if (canvas == null)
            {
                gameObject.SetActive(value);
            }
            else
            {
                canvas.enabled = value;
                canvas.pixelPerfect = value;
            }

            Singleton<SuperTopToolbar>.Instance.forceHideOnRulerProgress = value;
            Singleton<RulerWindow>.Instance.OnRulerProgressVisibilityChanged(value);
        }
    }

    public void SetProgress(float value)
    {
        var topValue = value;
        // The percentage is rounded up, so a value of 0.421 shows "43 %", while the slider gets
        // the unrounded value.
        percent.text = String.Format("{0} %", Mathf.CeilToInt(topValue * 100));
        slider.value = topValue;
    }

    private void HandleCancel()
    {
        Visible = false;
        GuiCancelEvent();
    }

    bool IToggleConsumer.IsActive => Visible;

    void IConsumer.Consume(IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
    }
}
