/*
 * Connects the walk toggle button to fly mode: clicks and a held gamepad B flip
 * FeaturesHlp.FlyMode in 3D state, and feature events keep the button's state and interactivity in
 * sync. A Space hotkey trigger built for the button is fed by Consume and logged by Fill, so Init
 * must run before Consume has a trigger.
 */
using System.Collections.Generic;
using ui.common;
using UnityEngine;

public class WalkToggle : input2.IConsumer
{
	ToggleButton walkTgl;
	List<input2.TriggerData> triggers;

	public WalkToggle(ToggleButton tgl)
	{
		walkTgl = tgl;
		triggers = new List<input2.TriggerData>();
	}

	input2.TriggerData GetTrigger_RunWalk()
	{
		var hk = new input2.HotKeyConfig(KeyCode.Space, input2.HotkeyOptions.PartialMatch_NotBlocker_Letter);
		return input2.TriggerData.TryGenerateWithTooltip(walkTgl, hk);
	}

	FeaturesHlp features
	{
		get
		{
			return aux.Singleton<FeaturesHlp>.Instance;
		}
	}

	public void Init()
	{
		walkTgl.clickCallback += ToggleFlyMode;
		Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
		aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += (_, __) => UpdateFlyWalkAccessibility();
		features.AreCollisionsPresentChanged += _ => UpdateFlyWalkAccessibility();
		features.FlyModeChanged += OnFlyModeChanged;
		UpdateState();
		UpdateFlyWalkAccessibility();
		triggers.Add(GetTrigger_RunWalk());
	}

	void ToggleFlyMode()
	{
		// Outside 3D state the toggle is ignored.
		if (aux.Singleton<application.logic.FeaturesController>.Instance.Is3dState())
		{
			features.FlyMode = !features.FlyMode;
		}
	}

	void OnFlyModeChanged(bool fly)
	{
		UpdateState();
	}

	void UpdateState()
	{
		// State 0 shows fly mode, 1 walk.
		walkTgl.CurrentState = features.FlyMode ? 0 : 1;
	}

	void UpdateFlyWalkAccessibility()
	{
		// The button is disabled while no collisions are present, whatever the navigation mode.
		walkTgl.Interactable = features.AreCollisionsPresent;
	}

	void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
	{
		bool containsB = ev.buttons.Contains(GamepadButtons.B);
		if (containsB)
		{
			ToggleFlyMode();
		}
	}

	public void Consume(input2.IReusableData inputData)
	{
		input2.Strategy.Consume(inputData, triggers);
	}

	public void Fill(input2.Input2Log log)
	{
		input2.TriggerData.Fill(log, triggers, true);
	}
}
