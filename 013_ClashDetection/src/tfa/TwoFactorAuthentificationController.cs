/*
 * Runs the two-factor sign-in step after a login that needs a code. Three BaseProcess subclasses
 * each wrap one RevisionControl request, start it from their constructor, and on the answer store
 * Result, mark IsCompleted and Dispose. TwoFactorAuthentificationModel holds the method, key,
 * typed code, error text and resend timer as EventedProperty values; any change raises OnChanged.
 * It lets only one process run at a time and routes each outcome into those properties.
 * TwoFactorAuthentificationController binds the serialized UI areas to a model. It only flags a
 * repaint on OnChanged and repaints inside Tick, which must be called every frame.
 */
namespace tfa
{
	using System;
	using UnityEngine;
	using @async;
	using aux;
	using amazon.lib;
	using vim;
	using ui.common;
	using ui.text;
	using RTLTMPro;

	// asynchronous request to resent the code for 2 factor authentification
	public sealed class ResentCodeProcess : BaseProcess
	{
		readonly string key;

		/// <summary>
		/// The request starts during construction, so creating the object is enough to send it.
		/// </summary>
		public ResentCodeProcess(string key, Action<IAsyncProcess> finalizer) : base(finalizer)
		{
			this.key = key;
			Run();
		}

		void Run()
		{
			// Result and IsCompleted are set before Dispose, so code reading the process after
			// completion sees the outcome.
			Action<ResultInfo> action = result =>
			{
				Result = result;
				IsCompleted = true;

				Dispose();
			};
			RevisionControl.Request2faResend(key, action);
		}
	}

	// asynchronous check of the code for 2 factor authentification
	public sealed class CheckCodeProcess : BaseProcess
	{
		readonly string login;
		readonly ServerNode serverNode;
		readonly bool doesRememberMe;
		readonly string key, method, code;

		/// <summary>
		/// The parameter order differs from the Request2fa call below, so callers must follow this
		/// constructor's order.
		/// </summary>
		public CheckCodeProcess(string method, string key, string login, ServerNode serverNode, bool doesRememberMe, string code, Action<IAsyncProcess> finalizer) : base(finalizer)
		{
			this.method = method;
			this.key = key;
			this.login = login;
			this.serverNode = serverNode;
			this.doesRememberMe = doesRememberMe;
			this.code = code;
			Run();
		}

		void Run()
		{
			Action<ResultInfo> action = result =>
			{
				string operationName = "Request2fa";
				Debug.Log(string.Format("got answer for {0}: {1}", operationName, result));
				Result = result;
				IsCompleted = true;

				Dispose();
			};
			RevisionControl.Request2fa(login, serverNode, doesRememberMe, key, code, method, action);
		}
	}

	// asynchronous check of the method for 2 factor authentification
	public sealed class ChangeMethodForOneTimeProcess : BaseProcess
	{
		readonly string login;
		/// <summary>
		/// Holds the caller's array itself, not a copy.
		/// </summary>
		readonly char[] password;
		readonly string method;

		public ChangeMethodForOneTimeProcess(string login, char[] password, string method, Action<IAsyncProcess> finalizer) : base(finalizer)
		{
			this.login = login;
			this.password = password;
			this.method = method;
			Run();
		}

		void Run()
		{
			// The new key from the server goes into ResultObject;
			// SendChangeAuthentificationMethodRequest reads it back as a string.
			Action<string, ResultInfo> action = (newKey, result) =>
			{
				Result = result;
				ResultObject = newKey;
				IsCompleted = true;

				Dispose();
			};
			RevisionControl.Request2faOneTime(login, password, method, action);

		}
	}

	public sealed class TwoFactorAuthentificationModel
	{
		public event Action OnChanged;
		void FireOnChaned()
		{
			if (OnChanged != null)
			{
				OnChanged();
			}
		}
		public event Action OnInvalidated;
		void FireOnInvalidated()
		{
			if (OnInvalidated != null)
			{
				OnInvalidated();
			}
		}

		public const string EMAIL_ID = "email";
		public const string GOOGLE_ID = "google";

		public EventedProperty<string> AuthentificationMethod, AuthentificationKey, ErrorMessage, Code;
		readonly string login;
		readonly ServerNode serverNode;
		readonly char[] password;
		readonly bool doesRememberMe;

		#region resend logic

		/// <summary>
		/// Seconds the resend link stays passive after an email code is sent or the method becomes
		/// email.
		/// </summary>
		const float RESEND_CODE_BLOCKER_INTERVAL = 59f;
		public EventedProperty<float> ResendCodeBlockerTimer;

		#endregion

		#region async processes

		IAsyncProcess _asyncProcess;
		/// <summary>
		/// True only while a process is set and not yet completed. A null or completed process lets
		/// a new request start.
		/// </summary>
		public bool IsAnyProcessActive
		{
			get
			{
				return AsyncProcess != null && !AsyncProcess.IsCompleted;
			}
		}

		/// <summary>
		/// The setter raises OnChanged only for a different instance, so starting a request
		/// triggers a repaint. Completion itself is reported through the properties the finalizers
		/// write.
		/// </summary>
		IAsyncProcess AsyncProcess
		{
			get
			{
				return _asyncProcess;
			}
			set
			{
				if (_asyncProcess == value)
				{
					return;
				}

				_asyncProcess = value;
				FireOnChaned();
			}
		}

		#endregion

		/// <summary>
		/// Private; Create is the only way in. The method is assigned last because its handler
		/// writes ResendCodeBlockerTimer, which must already exist. An email start therefore begins
		/// with a 59-second block and a Google start with 0.
		/// </summary>
		TwoFactorAuthentificationModel(string method, string key, string login, char[] password, ServerNode serverNode, bool doesRememberMe)
		{
			AuthentificationMethod = new EventedProperty<string>();
			AuthentificationMethod.OnChanged += value =>
			{
				ResendCodeBlockerTimer.Value = value == EMAIL_ID ? RESEND_CODE_BLOCKER_INTERVAL : 0f;
				FireOnChaned();
			};
			AuthentificationKey = new EventedProperty<string>(key);
			AuthentificationKey.OnChanged += value => FireOnChaned();
			ErrorMessage = new EventedProperty<string>();
			ErrorMessage.OnChanged += value => FireOnChaned();
			ResendCodeBlockerTimer = new EventedProperty<float>();
			ResendCodeBlockerTimer.OnChanged += value => FireOnChaned();
			Code = new EventedProperty<string>(string.Empty);
			// Typing any change to the code clears the previous error message.
			Code.OnChanged += value =>
			{
				ErrorMessage.Value = string.Empty;
				FireOnChaned();
			};

			AuthentificationMethod.Value = method;
			this.login = login;
			this.password = password;
			this.serverNode = serverNode;
			this.doesRememberMe = doesRememberMe;
		}

		/// <summary>
		/// Returns null for any method other than email or Google.
		/// </summary>
		public static TwoFactorAuthentificationModel Create(string method, string key, string login, char[] password, ServerNode serverNode, bool doesRememberMe)
		{
			if (method == EMAIL_ID || method == GOOGLE_ID)
			{
				return new TwoFactorAuthentificationModel(method, key, login, password, serverNode, doesRememberMe);
			}
			return null;
		}

		/// <summary>
		/// Google becomes email; email, or any other value, is returned unchanged.
		/// </summary>
		static string DetermineNextMethod(string currentMethod)
		{
			if (currentMethod == GOOGLE_ID)
			{
				return EMAIL_ID;
			}
			// Currently is: email
			return currentMethod;
		}

		/// <summary>
		/// Ignored with a warning while another request runs. An Ok or Expired result goes to
		/// ReadTicket with the server node and then to successAction. Any other result clears the
		/// typed code and shows the mapped error.
		/// </summary>
		public void SendCheckRequest(Action<ResultInfo> successAction)
		{
			if (!IsAnyProcessActive)
			{
				Action<IAsyncProcess> finalizer = process =>
				{
					var result = process.Result;
					if (result.IsOk || result.res == Result.Status_WebQuery_Expired)
					{
						Singleton<global::RevisionControl>.Instance.ReadTicket(result, serverNode);
						if (successAction != null)
						{
							successAction(result);
						}
					}
					else
					{
						Code.Value = string.Empty;
						ErrorMessage.Value = error2string(result);
					}
				};
				AsyncProcess = new CheckCodeProcess(AuthentificationMethod.Value, AuthentificationKey.Value, login, serverNode, doesRememberMe, Code.Value, finalizer);
			}
			else
			{
				Debug.LogWarning("AsyncProcess is in progress. Can't send another async request...");
			}
		}

		/// <summary>
		/// With Google it switches to email codes; with email it opens the mail client to support.
		/// Other methods do nothing.
		/// </summary>
		public void SendSupportRequest()
		{
			switch (AuthentificationMethod.Value)
			{
				case GOOGLE_ID:
					SendChangeAuthentificationMethodRequest();
					break;
				case EMAIL_ID:
					ContactTechnicalSupport();
					break;
			}
		}

		/// <summary>
		/// On success both the method and the key are replaced. Since the new method is email, the
		/// method handler also starts the 59-second resend block.
		/// </summary>
		void SendChangeAuthentificationMethodRequest()
		{
			if (!IsAnyProcessActive)
			{
				// Determine the next authentification method...
				string newMethod = DetermineNextMethod(AuthentificationMethod.Value);

				Action<IAsyncProcess> finalizer = process =>
				{
					if (process.Result.IsOk)
					{
						// Update the model...
						AuthentificationMethod.Value = newMethod;
						AuthentificationKey.Value = (string)process.ResultObject;
					}
					else
					{
						ErrorMessage.Value = error2string(process.Result);
					}
				};
				AsyncProcess = new ChangeMethodForOneTimeProcess(login, password, newMethod, finalizer);
			}
			else
			{
				Debug.LogWarning("AsyncProcess is in progress. Can't send another async request...");
			}
		}

		void ContactTechnicalSupport()
		{
			UnityHelpers.OpenURL("mailto:support@helpdesk.example");
		}

		/// <summary>
		/// A successful resend restarts the 59-second block; a failure only sets the error text.
		/// </summary>
		public void SendResentCodeRequest()
		{
			if (!IsAnyProcessActive)
			{
				Action<IAsyncProcess> finalizer = process =>
				{
					if (process.Result.IsOk)
					{
						ResendCodeBlockerTimer.Value = RESEND_CODE_BLOCKER_INTERVAL;
					}
					else
					{
						ErrorMessage.Value = error2string(process.Result);
					}
				};
				AsyncProcess = new ResentCodeProcess(AuthentificationKey.Value, finalizer);
			}
			else
			{
				Debug.LogWarning("AsyncProcess is in progress. Can't send another async request...");
			}
		}

		/// <summary>
		/// Lowers the timer by the frame's delta while it is positive and pins it to 0 otherwise.
		/// At 60 frames per second, 59 takes about 3540 ticks.
		/// </summary>
		public void Tick()
		{
			ResendCodeBlockerTimer.Value = ResendCodeBlockerTimer.Value > 0f ? (ResendCodeBlockerTimer.Value -= Time.deltaTime) : 0f;
		}

		void ErrorHandler(ResultInfo info)
		{
			var message = error2string(info);
			if (info.res == Result.Status_WebQuery_NotAuthorized)
			{
				Trace.Error(message);
				FireOnInvalidated();
			}
			else
			{
				ErrorMessage.Value = message;
			}
		}

		/// <summary>
		/// Session-expired and not-authorized share one message. No-connection and timeout show the
		/// bare reason. Unlisted codes are wrapped as "Operation failed: {reason}".
		/// </summary>
		string error2string(ResultInfo info)
		{
			switch (info.res)
			{
				case Result.Status_WebQuery_SessionExpired:
				case Result.Status_WebQuery_NotAuthorized:
					return UserText.GetLocalizedString("Login session expired. Please re-login.");
				case Result.WrongInputFormat:
					return UserText.GetLocalizedString("Entered value doesn't match accepted format");
				case Result.Status_WebQuery_WrongValue:
					return UserText.GetLocalizedString("Wrong code: That code didn't work. Please check the code and try again.");
				case Result.Status_WebQuery_NoConnection:
				case Result.Status_WebQuery_Timeout:
					return SkipContextBase.GetReason(info.res, string.Empty);
				default:
					string reason = SkipContextBase.GetReason(info, string.Empty);
					return string.Format(UserText.GetLocalizedString("Operation failed: {0}"), reason);
			}
		}
	}

	[Serializable]
	public sealed class TwoFactorAuthentificationController
	{
		[Header("Common")]
		[SerializeField]
		private Area holder, closeElement, backElement, nextElement;
		[Space]
		[SerializeField]
		private Element informationElement;
		[SerializeField]
		private Area codeInputGroup;
		[SerializeField]
		private TextControl codeInputElemenet;
		[SerializeField]
		private Element errorMessageElement;
		[Header("Resend code")]
		[SerializeField]
		private Area resendGroup, resendElement;
		[SerializeField]
		private Element resendTimerElement;
		[Header("Support group")]
		[SerializeField]
		private Element supportElement;
		/// <summary>
		/// Many model changes in one frame collapse into a single Repaint on the next Tick.
		/// </summary>
		bool _doesNeedRepaint, _isVisible;

		void FireRepaintRequest()
		{
			_doesNeedRepaint = true;
		}

		/// <summary>
		/// Every visibility change toggles the holder and focuses the code input, on hide as well
		/// as on show.
		/// </summary>
		public bool IsVisible
		{
			private set
			{
				if (_isVisible == value)
				{
					return;
				}

				_isVisible = value;
				holder.enabled = _isVisible;

				FocusCodeInputElement(); // should use Model
			}

			get
			{
				return _isVisible;
			}
		}

		public event Action OnBackToSignInPanel;

		void FocusCodeInputElement()
		{
			codeInputElemenet.focus();
		}

		/// <summary>
		/// The panel is visible exactly when a model is set.
		/// </summary>
		void Repaint()
		{
			IsVisible = Model != null;
			if (IsVisible)
			{
				RepaintElements();
			}
		}

		void RepaintElements()
		{
			informationElement.Title = Model == null ? string.Empty :
				Model.AuthentificationMethod.Value == TwoFactorAuthentificationModel.EMAIL_ID ? UserText.GetLocalizedString("We have just sent you an email with the security code.") :
				Model.AuthentificationMethod.Value == TwoFactorAuthentificationModel.GOOGLE_ID ? UserText.GetLocalizedString("Please enter the security code from the Google Authenticator app.") :
				string.Empty;
			codeInputGroup.Passive = Model == null || Model.IsAnyProcessActive;
			codeInputElemenet.Title = Model?.Code.Value;
			errorMessageElement.Title = Model != null ? Model.ErrorMessage.Value : string.Empty;

			// The resend group appears only for email. The timer text shows rounded seconds, for
			// example 12.4 gives "12".
			bool doesResendCodeBlockerExist = Model != null && Model.ResendCodeBlockerTimer.Value > 0f;
			resendGroup.enabled = Model != null && Model.AuthentificationMethod.Value == TwoFactorAuthentificationModel.EMAIL_ID;
			resendElement.Passive = Model == null || Model.IsAnyProcessActive || doesResendCodeBlockerExist;
			resendTimerElement.Title = doesResendCodeBlockerExist ? string.Format(UserText.GetLocalizedString("Will be available in {0} sec"), Mathf.RoundToInt(Model.ResendCodeBlockerTimer.Value)) : string.Empty;

			supportElement.Title = Model == null ? string.Empty :
				Model.AuthentificationMethod.Value == TwoFactorAuthentificationModel.EMAIL_ID ? UserText.GetLocalizedString("In case you can’t receive the email, please contact our <color=#3B84FFFF>technical support</color>") :
				Model.AuthentificationMethod.Value == TwoFactorAuthentificationModel.GOOGLE_ID ? UserText.GetLocalizedString("<color=#3B84FFFF>I don’t have access to the Google Authenticator app</color>") :
				string.Empty;

			// Next is active only when the input holds exactly six characters. ValidateDigits
			// restricts it to digits.
			nextElement.Passive = Model == null || Model.IsAnyProcessActive || codeInputElemenet.Title.Length != 6;
		}

		TwoFactorAuthentificationModel _model;
		/// <summary>
		/// Moves the OnChanged and OnInvalidated subscriptions from the old model to the new one.
		/// Setting null hides the panel on the next Tick.
		/// </summary>
		public TwoFactorAuthentificationModel Model
		{
			get
			{
				return _model;
			}
			set
			{
				if (_model == value)
				{
					return;
				}

				if (_model != null)
				{
					_model.OnChanged -= FireRepaintRequest;
					_model.OnInvalidated -= BackToLogin;
				}
				_model = value;
				if (_model != null)
				{
					_model.OnChanged += FireRepaintRequest;
					_model.OnInvalidated += BackToLogin;
				}
				FireRepaintRequest();
			}
		}

		event Action<ResultInfo> OnLoggedIn;
		void FireOnLoggedIn(ResultInfo info)
		{
			if (OnLoggedIn != null)
			{
				OnLoggedIn(info);
			}
		}

		/// <summary>
		/// Adds its handlers with +=, so each call adds them again. OnLoggedIn is assigned rather
		/// than added, which replaces any earlier success action.
		/// </summary>
		public void Initialize(Action<ResultInfo> successAction, Action closeAction)
		{
			codeInputElemenet.ShouldChangeValue += TypeHelper.ValidateDigits;
			codeInputElemenet.valueChangeCallback += control => Model.Code.Value = control.Title;
			resendElement.clickCallback += () =>
			{
				Model?.SendResentCodeRequest();
				FocusCodeInputElement();
			};
			supportElement.clickCallback += () =>
			{
				Model?.SendSupportRequest();
				FocusCodeInputElement();
			};
			backElement.clickCallback += BackToLogin;
			// Shared by the Enter key and the Next button. It sends only with a six-character code
			// and refocuses the input either way.
			Action sendCheckRequest = () =>
			{
				if (Model != null && Model.Code.Value.Length == 6)
				{
					Model?.SendCheckRequest(FireOnLoggedIn);
				}
				FocusCodeInputElement();
			};
			codeInputElemenet.enterKeyCallback += controll => sendCheckRequest();
			nextElement.clickCallback += sendCheckRequest;
			// The close button is hidden on iPhone.
			closeElement.enabled = Application.platform != RuntimePlatform.IPhonePlayer;
			closeElement.clickCallback += closeAction;
			OnLoggedIn = successAction;
		}

		/// <summary>
		/// Clearing the model unsubscribes from it and hides the panel on the next Tick before
		/// listeners are told.
		/// </summary>
		void BackToLogin()
		{
			Model = null;
			if (OnBackToSignInPanel != null)
			{
				OnBackToSignInPanel();
			}
		}

		/// <summary>
		/// The model ticks first, so a timer change is repainted in the same frame.
		/// </summary>
		public void Tick()
		{
			Model?.Tick();
			if (_doesNeedRepaint)
			{
				Repaint();
				_doesNeedRepaint = false;
			}
		}
	}
}
