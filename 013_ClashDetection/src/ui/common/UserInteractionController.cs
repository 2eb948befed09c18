/*
 * Shows modal prompts from the Trace system and turns button presses into user decisions.
 * Subscribe makes this object Trace's interruption view and hooks its confirmation, error, warning
 * and decision receivers; each receiver builds InterruptionViewParams and calls Receive, which
 * stores the message and raises DoesSomethingHappen. Refresh then fills up to three buttons,
 * hiding those without a title, and animates the container in or out. A button click runs the
 * reaction for its slot after closing the prompt; a decision pushed from Trace is only forwarded
 * to OnUserMadeDicision.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using amazon.lib;
using aux;
using async;
using input2;

namespace ui.common
{
  [Serializable]
  public sealed class UserInteractionController : IInterraptionView
  {
    #region IN
    [SerializeField]
    Animatable containerAnimation;
    [SerializeField]
    Element messageElement;
    [SerializeField]
    Element informationElement;
    [SerializeField]
    Element decision1Element;
    [SerializeField]
    Element decision2Element;
    [SerializeField]
    Element decision3Element;
    #endregion
    #region Cache
    bool _doesSomethingHappen;
    string message;
    InterruptionViewParams viewParameters;
    #endregion
    public void Refresh ()
    {
      messageElement.Title = message;
      decision1Element.Title = viewParameters.DecisionTitle1;
      decision2Element.Title = viewParameters.DecisionTitle2;
      decision3Element.Title = viewParameters.DecisionTitle3;
      
      // Buttons with an empty title are hidden, so a one-button prompt shows only its slot.
      decision1Element.setEnabled (! string.IsNullOrEmpty (decision1Element.Title));
      decision2Element.setEnabled (! string.IsNullOrEmpty (decision2Element.Title));
      decision3Element.setEnabled (! string.IsNullOrEmpty (decision3Element.Title));

      containerAnimation.OriginalState = !DoesSomethingHappen;
    }
    public bool DoesSomethingHappen
    {
      get
      {
        return _doesSomethingHappen;
      }
      // Refresh and the event run only on a real change of the flag, which is why closing happens
      // before any reaction that may open a new prompt.
      set
      {
        if (_doesSomethingHappen == value)
          return;
        
        _doesSomethingHappen = value;

        if (OnDoesSomethingHappenWasChanged != null)
          OnDoesSomethingHappenWasChanged (_doesSomethingHappen);

        Refresh ();
      }
    }
    public event Action<bool> OnDoesSomethingHappenWasChanged;
    public event Action<UserDecisionEnum> OnUserMadeDicision;
    IList<TriggerData> _hotkeys;
    /// <summary>
    /// Built on first read: Return presses the first button and Escape the second.
    /// </summary>
    public IList<TriggerData> Hotkeys
    {
      get
      {
        if (_hotkeys == null)
        {
          _hotkeys = new List<TriggerData> () {
            TriggerData.Generate (decision1Element, new HotKeyConfig (KeyCode.Return)),
            TriggerData.Generate (decision2Element, new HotKeyConfig (KeyCode.Escape))};
        }
        return _hotkeys;
      }
    }
    public void Initialize ()
    {
      decision1Element.clickCallback += () => ApplyUserDecision (UserDecisionEnum.Ok);
      decision2Element.clickCallback += () => ApplyUserDecision (UserDecisionEnum.No);
      decision3Element.clickCallback += () => ApplyUserDecision (UserDecisionEnum.SkippAll);
      
      // The information element is hidden while the container animates and shown afterward only
      // when the finish flag is true.
      containerAnimation.AnimationStarted += transparent => informationElement.setEnabled (false);
      containerAnimation.AnimationFinished += transparent => informationElement.setEnabled (transparent);
    }
    /// <summary>
    /// Sets the flag field directly, so no change event fires and nothing is redrawn.
    /// </summary>
    public void Reset ()
    {
      Unsubscribe ();
      
      message = string.Empty;
      _doesSomethingHappen = false;
    }
    /// <summary>
    /// Forwards a decision raised through Trace; unlike a button click it runs no stored reaction.
    /// </summary>
    void ProvideUserDecision (UserDecisionEnum decision)
    {
      if (OnUserMadeDicision != null)
        OnUserMadeDicision (decision);

      message = string.Empty;
      DoesSomethingHappen = false;
      viewParameters.Reset ();
    }
    void ApplyUserDecision (UserDecisionEnum decision)
    {
      // Slot mapping: Ok to the first button, No to the second, SkippAll to the third; the
      // reaction is read into a local before the parameters are reset.
      Action reaction = null;
      switch (decision)
      {
        case UserDecisionEnum.Ok:
          reaction = viewParameters.DecisionReaction1;
          break;
        case UserDecisionEnum.No:
          reaction = viewParameters.DecisionReaction2;
          break;
        case UserDecisionEnum.SkippAll:
          reaction = viewParameters.DecisionReaction3;
          break;
      }

      // The prompt is closed before running the reaction, so a reaction that opens a new prompt
      // stays shown.
      message = string.Empty;
      DoesSomethingHappen = false;
      viewParameters.Reset ();

      if (reaction != null)
        reaction ();
    }
    public void Subscribe ()
    {
      Trace.Instance.InterraptionView = this;
      
      Trace.ConfirmationReceiver += ReceiveConfirmation;
      Trace.ErrorReceiver += ReceiveError;
      Trace.WarningReceiver += ReceiveWarning;
      Trace.DecisionReceiver += ProvideUserDecision;
    }
    public void Unsubscribe ()
    {
      // Clears the view only if it is still this one, so a view that subscribed later is left in
      // place.
      if (Trace.Instance.InterraptionView == this)
      {
        Trace.Instance.InterraptionView = null;
      }
      
      Trace.ConfirmationReceiver -= ReceiveConfirmation;
      Trace.ErrorReceiver -= ReceiveError;
      Trace.WarningReceiver -= ReceiveWarning;
      
      Trace.DecisionReceiver -= ProvideUserDecision;
    }
    void ReceiveConfirmation (string message, string decision1Title, string decision2Title, Action<bool> action)
    {
      var viewParameters = new InterruptionViewParams {
        DecisionTitle1 = decision1Title,
        DecisionTitle2 = decision2Title,
      };
      
      // A callback gets true from the first button and false from the second; without one, buttons
      // raise Ok or No, but only if OnUserMadeDicision had subscribers when the prompt arrived.
      if (action != null)
      {
        viewParameters.DecisionReaction1 = () => action (true);
        viewParameters.DecisionReaction2 = () => action (false);
      }
      else
      if (OnUserMadeDicision != null)
      {
        viewParameters.DecisionReaction1 = () => OnUserMadeDicision (UserDecisionEnum.Ok);
        viewParameters.DecisionReaction2 = () => OnUserMadeDicision (UserDecisionEnum.No);
      }
      
      Receive (message, viewParameters);
    }
    void Receive (string message, InterruptionViewParams viewParameters)
    {
      this.message = message;
      this.viewParameters = viewParameters;
      DoesSomethingHappen = true;
    }
    /// <summary>
    /// Warnings use the first slot, so Return dismisses them and they report Ok.
    /// </summary>
    void ReceiveWarning (string message, string title)
    {
      var viewParameters = new InterruptionViewParams
        {
          DecisionTitle1 = title,
          DecisionReaction1 = () => {
            if (OnUserMadeDicision != null)
              OnUserMadeDicision (UserDecisionEnum.Ok);
          },
        };
      Receive (message, viewParameters);
    }
    /// <summary>
    /// Errors use the second slot, so Escape dismisses them and they report No.
    /// </summary>
    void ReceiveError (string message, string title)
    {
      var viewParameters = new InterruptionViewParams {
        DecisionTitle2 = title,
        DecisionReaction2 = () => {
          if (OnUserMadeDicision != null)
            OnUserMadeDicision (UserDecisionEnum.No);
        },
      };
      Receive (message, viewParameters);
    }
    public void ShowError (string message, string buttonTitle, Action reaction)
    {
      var viewParameters = new InterruptionViewParams {
        DecisionTitle2 = buttonTitle,
        DecisionReaction2 = reaction,
      };
      Receive (message, viewParameters);
    }
    /// <summary>
    /// Warnings look the same as information prompts here.
    /// </summary>
    public void ShowWarning (string message, string buttonTitle, Action reaction)
    {
      ShowInformation (message, buttonTitle, reaction);
    }
    public void ShowInformation (string message, string buttonTitle, Action reaction)
    {
      var viewParameters = new InterruptionViewParams {
        DecisionTitle1 = buttonTitle,
        DecisionReaction1 = reaction,
      };
      Receive (message, viewParameters);
    }
    public void ShowMessage (string message, InterruptionViewParams viewParams)
    {
      Receive (message, viewParams);
    }
    public void Clear ()
    {
    }
  }
}
