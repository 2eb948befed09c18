using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using async;
using input2;
using ui.common;

/// <summary>
/// The modal message box of the whole screen: errors, warnings, information and confirmations
/// with up to three decision buttons. Messages that arrive while one is shown wait in a queue
/// and are shown in order. While a message is shown it takes all input (Return gives the first
/// decision, Escape the second), so nothing reaches the screens underneath.
/// </summary>
public sealed class MessageBoxPopup : MonoBehaviour, IToggleConsumer, IInterraptionView
{
	public static MessageBoxPopup Instance => Singleton<MessageBoxPopup>.Instance;

	#region IN
	[SerializeField]
	Element messageElement;
	[SerializeField]
	Element decision1Element;
	[SerializeField]
	Element decision2Element;
	[SerializeField]
	Element decision3Element;
	#endregion

	private sealed class Pending
	{
		public string message;
		public InterruptionViewParams viewParams;
	}

	private readonly Queue<Pending> queue = new Queue<Pending>();
	private Pending current;
	private List<TriggerData> hotkeys;

	public string Message => current?.message;
	public InterruptionViewParams ViewParams => current != null ? current.viewParams : default(InterruptionViewParams);

	void Awake()
	{
		if (decision1Element != null) decision1Element.clickCallback += () => ApplyDecision(UserDecisionEnum.Ok);
		if (decision2Element != null) decision2Element.clickCallback += () => ApplyDecision(UserDecisionEnum.No);
		if (decision3Element != null) decision3Element.clickCallback += () => ApplyDecision(UserDecisionEnum.SkippAll);
		gameObject.SetActive(current != null);
	}

	#region Show
	public void ShowMessage(string message, InterruptionViewParams viewParams)
	{
		queue.Enqueue(new Pending { message = message, viewParams = viewParams });
		if (current == null)
		{
			ShowNext();
		}
	}

	public void ShowError(string message)
	{
		ShowError(message, UserText.OK, null);
	}

	public void ShowError(string message, string buttonTitle, Action reaction)
	{
		ShowMessage(message, new InterruptionViewParams { iconType = IconTypeEnum.Error, DecisionTitle1 = buttonTitle, DecisionReaction1 = reaction });
	}

	/// <summary>
	/// The answer is true when the user closes the message with its button.
	/// </summary>
	public void ShowError(Action<bool> answer, string message)
	{
		ShowMessage(message, OneButton(IconTypeEnum.Error, answer));
	}

	public void ShowWarning(string message)
	{
		ShowWarning(message, UserText.OK, null);
	}

	public void ShowWarning(string message, string buttonTitle, Action reaction)
	{
		ShowMessage(message, new InterruptionViewParams { iconType = IconTypeEnum.Warning, DecisionTitle1 = buttonTitle, DecisionReaction1 = reaction });
	}

	public void ShowWarning(Action<bool> answer, string message)
	{
		ShowMessage(message, OneButton(IconTypeEnum.Warning, answer));
	}

	public void ShowInformation(string message)
	{
		ShowInformation(message, UserText.OK, null);
	}

	public void ShowInformation(string message, string buttonTitle, Action reaction)
	{
		ShowMessage(message, new InterruptionViewParams { iconType = IconTypeEnum.Information, DecisionTitle1 = buttonTitle, DecisionReaction1 = reaction });
	}

	public void ShowInformation(Action<bool> answer, string message)
	{
		ShowMessage(message, OneButton(IconTypeEnum.Information, answer));
	}

	public void ShowConfirmation(string message)
	{
		ShowConfirmation(message, UserText.OK, UserText.Cancel, null);
	}

	public void ShowConfirmation(string message, Action<bool> callback)
	{
		ShowConfirmation(message, UserText.OK, UserText.Cancel, callback);
	}

	/// <summary>
	/// The callback gets true for the first button (Return) and false for the second (Escape).
	/// </summary>
	public void ShowConfirmation(string message, string okTitle, string cancelTitle, Action<bool> callback)
	{
		ShowMessage(message, new InterruptionViewParams
		{
			iconType = IconTypeEnum.Confirmation,
			DecisionTitle1 = okTitle,
			DecisionReaction1 = () => callback?.Invoke(true),
			DecisionTitle2 = cancelTitle,
			DecisionReaction2 = () => callback?.Invoke(false),
		});
	}

	private static InterruptionViewParams OneButton(IconTypeEnum icon, Action<bool> answer)
	{
		return new InterruptionViewParams { iconType = icon, DecisionTitle1 = UserText.OK, DecisionReaction1 = () => answer?.Invoke(true) };
	}

	/// <summary>
	/// Drops the shown message and the waiting ones, running no reaction.
	/// </summary>
	public void Clear()
	{
		queue.Clear();
		current = null;
		Refresh();
	}
	#endregion

	/// <summary>
	/// Closes the shown message with the decision (Ok: the first button, No: the second,
	/// SkippAll: the third), runs that button's reaction and shows the next message. A decision
	/// whose button the message lacks, or with no message shown, does nothing.
	/// </summary>
	public void ApplyDecision(UserDecisionEnum decision)
	{
		if (current == null)
		{
			return;
		}
		string title;
		Action reaction;
		switch (decision)
		{
			case UserDecisionEnum.Ok:
				title = current.viewParams.DecisionTitle1;
				reaction = current.viewParams.DecisionReaction1;
				break;
			case UserDecisionEnum.No:
				title = current.viewParams.DecisionTitle2;
				reaction = current.viewParams.DecisionReaction2;
				break;
			case UserDecisionEnum.SkippAll:
				title = current.viewParams.DecisionTitle3;
				reaction = current.viewParams.DecisionReaction3;
				break;
			default:
				return;
		}
		if (string.IsNullOrEmpty(title))
		{
			return;
		}
		// The next message is taken before the reaction runs, so a message that the reaction
		// shows waits behind the ones already queued.
		ShowNext();
		reaction?.Invoke();
	}

	private void ShowNext()
	{
		current = queue.Count > 0 ? queue.Dequeue() : null;
		Refresh();
	}

	private void Refresh()
	{
		if (current != null)
		{
			SetButton(messageElement, current.message);
			SetButton(decision1Element, current.viewParams.DecisionTitle1);
			SetButton(decision2Element, current.viewParams.DecisionTitle2);
			SetButton(decision3Element, current.viewParams.DecisionTitle3);
		}
		gameObject.SetActive(current != null);
	}

	private static void SetButton(Element element, string title)
	{
		if (element == null)
		{
			return;
		}
		element.Title = title;
		element.setEnabled(!string.IsNullOrEmpty(title));
	}

	#region implementation of IToggleConsumer
	public bool IsActive => current != null;

	public void Consume(IReusableData inputData)
	{
		if (hotkeys == null)
		{
			hotkeys = new List<TriggerData>
			{
				new TriggerData("Message box: first decision", () => ApplyDecision(UserDecisionEnum.Ok), new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				new TriggerData("Message box: second decision", () => ApplyDecision(UserDecisionEnum.No), new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			};
		}
		Strategy.Consume(inputData, hotkeys);
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log)
	{
		log.Add("Message box: " + (current != null ? current.message : "hidden"));
	}
	#endregion
}
