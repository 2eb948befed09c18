using System;
using System.Collections.Generic;
using UnityEngine;
using input2;

/// <summary>
/// Up and down arrows for lists: HandleArrow gets true for Down and false for Up, with the
/// frame's input. A held arrow repeats every frame (ArrowLike), and the arrow key is consumed.
/// </summary>
public class UpDownArrowsConsumer : IConsumer {
    public event Action<bool, IReusableData> HandleArrow;

    private readonly List<TriggerData> triggers;
    private IReusableData frameData;

    public UpDownArrowsConsumer() {
        triggers = new List<TriggerData>() {
            new TriggerData("Arrow up", () => Fire(false), new HotKeyConfig(KeyCode.UpArrow, HotkeyOptions.ArrowLike)),
            new TriggerData("Arrow down", () => Fire(true), new HotKeyConfig(KeyCode.DownArrow, HotkeyOptions.ArrowLike)),
        };
    }

    private void Fire(bool down) {
        if (HandleArrow != null) {
            HandleArrow(down, frameData);
        }
    }

    public void Consume(IReusableData inputData) {
        frameData = inputData;
        Strategy.Consume(inputData, triggers);
        frameData = null;
    }

    public void Fill(Input2Log log) {
        TriggerData.Fill(log, triggers);
    }
}
