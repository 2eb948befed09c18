/*
 * Runs the detaching of the chosen sheets from their common data environment as an abortable
 * process whose progress the host reads by iterating ProcessRoutine. The work itself is requested
 * from SheetsHelper. SheetsHelper reports back through three channels: progress into
 * ProgressAsync, the finish through FinishCallback, and per-sheet load or convert failures through
 * the two interruption handlers. Each failure is queued to the main thread and turned into a
 * confirmation dialog. The answer goes back through the supplied handler: true means Skip, false
 * means Skip All, and null means Retry. Error kinds the user chose to skip for all are remembered
 * in toSkipAll and answered without asking again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using amazon.lib;
using loader;
using aux;
using vim;
using @async;

public class DetachSheetsProcess : EnumerableProcess
{
	private readonly List<Sheet> selectedFiles;
	private readonly bool tryLoad;
	private readonly ProgressAsync progressAsync;
	/// <summary>
	/// Error kinds for which the user picked Skip All; later failures of the same kind get an
	/// immediate false answer.
	/// </summary>
	private readonly HashSet<CdeResult> toSkipAll;

	private float progressValue;
	private bool progressFinished;

	public DetachSheetsProcess(List<Sheet> selectedFiles, bool tryLoad)
	{
		this.selectedFiles = selectedFiles;
		this.tryLoad = tryLoad;
		toSkipAll = new HashSet<CdeResult>();
		progressAsync = new ProgressAsync(UpdateCallback, true);

		Operation = UserText.Detaching2dFromDocs;
		// The iterator is lazy, so RequestUnlinkFromCDE is not called until the host first
		// advances Process.
		Process = ProcessRoutine();
		IsAbortable = true;
	}

	public override void Dispose()
	{
		base.Dispose();
		// Cancels the pending progress request after base disposal, so an aborted process stops
		// the background work.
		progressAsync.CancelRequest();
	}

	IEnumerable<float> ProcessRoutine()
	{
		// Keeps yielding the last reported progress each step until FinishCallback flips
		// progressFinished, then reports 1f as completion.
		SheetsHelper.RequestUnlinkFromCDE(selectedFiles, tryLoad, FinishCallback, progressAsync, HandleLoadInterruption, HandleConvertInterruption);
		while (!progressFinished)
			yield return progressValue;
		yield return 1f;
	}

	void FinishCallback(ResultInfo obj)
	{
		progressFinished = true;
	}

	void UpdateCallback(ProgressAsyncInterface progressAsync)
	{
		progressValue = progressAsync.Get();
	}

	void HandleLoadInterruption(Sheet sheet, ResultInfo result, Action<bool?> userAnswerHandler)
	{
		MainThreadActions.Add(() =>
		{
			// Runs on the main thread because it touches toSkipAll and opens dialogs.
			CdeResult testResult = Helper.Convert2CdeResult(result.res, true);
			if (toSkipAll.Contains(testResult))
			{
				userAnswerHandler?.Invoke(false);
				return;
			}
			// For SUCCESS and kinds not listed here, no dialog is shown and userAnswerHandler is
			// not invoked from this method.
			switch (testResult)
			{
				case CdeResult.SUCCESS:
					break;
				default:
					break;
				case CdeResult.UNKNOWN_ERROR:
					HandleLoadUnknownError(sheet, userAnswerHandler, Helper.GetExtraReason(result.res));
					break;
				case CdeResult.OFFLINE:
					HandleLoadOfflineError(sheet, userAnswerHandler);
					break;
				case CdeResult.NO_ACCESS:
					HandleLoadNoAccessError(sheet, userAnswerHandler);
					break;
				case CdeResult.SERVER_ERROR:
					HandleLoadServerError(sheet, userAnswerHandler);
					break;
				case CdeResult.SHEET_BODY_NULL:
					HandleLoadBodyNullError(sheet, userAnswerHandler);
					break;
				case CdeResult.NO_LOGIN:
					HandleLoadNoLoginError(sheet, userAnswerHandler);
					break;
			}
		});
	}

	void HandleConvertInterruption(Sheet sheet, ResultInfo result, Action<bool> userAnswerHandler)
	{
		MainThreadActions.Add(() =>
		{
			// Passes no error kind, so Skip All here never adds to toSkipAll and later convert
			// failures still prompt.
			CreateSkipInterruption($"{sheet.GetFullName()}. Convert error: {result.res}", userAnswerHandler, null);
		});
	}

	void HandleLoadNoLoginError(Sheet sheet, Action<bool?> userAnswerHandler)
	{
		// Guards the login callbacks so that a retry or a fresh dialog after the process has
		// finished does nothing.
		Action<Action> ExecuteIfCurrentLoader = (Action act) =>
		{
			if (!progressFinished)
			{
				if (act != null)
					act();
				else
					Debug.LogWarning("Exception: [ExecuteIfCurrentLoader] null act");
			}
		};

		Action retry = () =>
		{
			userAnswerHandler?.Invoke(null);
		};

		// Without a resolvable CDE provider the sheet cannot be logged into, so the fallback below
		// treats it as an unknown error with reason "Not logged in".
		var cdeP = GeneralHelper.CreateNN(SheetsHelper.GetCdeType(sheet));
		if (cdeP != null)
		{
			// Declared as null first so that onLoginDone can capture the variable; it is assigned
			// a few lines later. A failed login then reopens the same dialog, and a successful one
			// answers null so the load is retried.
			Action showLoginView = null;
			Action<bool> onLoginDone = (bool loggedIn) =>
			{
				if (loggedIn)
					ExecuteIfCurrentLoader(retry);
				else
					ExecuteIfCurrentLoader(showLoginView);
			};
			Action login = () =>
			{
				cdeP.Value.nn.Login(onLoginDone, false);
			};
			showLoginView = () =>
			{
				string warningText = Helper.DownloadFileError_NoLogin(cdeP.Value, sheet.GetFullName());
				CreateLoginInterruption(warningText, userAnswerHandler, login);
			};
			showLoginView();
			return;
		}
		HandleLoadUnknownError(sheet, userAnswerHandler, "Not logged in");
	}

	void HandleLoadBodyNullError(Sheet sheet, Action<bool?> userAnswerHandler)
	{
		string warningText = Helper.SheetError_BodyNull(sheet.GetFullName());
		// The lambda adapts the nullable-answer handler to the Skip-only dialog, which can only
		// answer true or false.
		CreateSkipInterruption(warningText, val => userAnswerHandler(val), CdeResult.SHEET_BODY_NULL);
	}

	void HandleLoadServerError(Sheet sheet, Action<bool?> userAnswerHandler)
	{
		string warningText = Helper.DownloadFileError_Server(sheet.GetFullName());
		CreateRetryInterruption(warningText, userAnswerHandler, CdeResult.SERVER_ERROR);
	}

	void HandleLoadNoAccessError(Sheet sheet, Action<bool?> userAnswerHandler)
	{
		string warningText = Helper.DownloadFileError_NoAccess(sheet.GetFullName());
		CreateRetryInterruption(warningText, userAnswerHandler, CdeResult.NO_ACCESS);
	}

	void HandleLoadOfflineError(Sheet sheet, Action<bool?> userAnswerHandler)
	{
		string warningText = Helper.DownloadFileError_Offline(sheet.GetFullName());
		CreateRetryInterruption(warningText, userAnswerHandler, CdeResult.OFFLINE);
	}

	void HandleLoadUnknownError(Sheet sheet, Action<bool?> userAnswerHandler, string reason = null)
	{
		string warningText = Helper.DownloadFileError_Unexpected(sheet.GetFullName(), reason);
		CreateSkipInterruption(warningText, val => userAnswerHandler(val), CdeResult.UNKNOWN_ERROR);
	}

	void CreateRetryInterruption(string warningText, Action<bool?> userAnswerHandler, CdeResult? isCdeError)
	{
		// Offers three answers: Skip sends true, Skip All records the error kind (when one is
		// given) and sends false, and Retry sends null.
		var viewParams = new InterruptionViewParams
		{
			DecisionTitle1 = UserText.Skip,
			DecisionReaction1 = () =>
			{
				userAnswerHandler?.Invoke(true);
			},
			DecisionTitle2 = UserText.SkipAll,
			DecisionReaction2 = () =>
			{
				if (isCdeError != null)
					toSkipAll.Add((CdeResult)isCdeError);
				userAnswerHandler?.Invoke(false);
			},
			DecisionTitle3 = UserText.Retry,
			DecisionReaction3 = () =>
			{
				userAnswerHandler?.Invoke(null);
			}
		};

		Trace.Instance.Confirmation(warningText, viewParams);
	}

	void CreateSkipInterruption(string warningText, Action<bool> userAnswerHandler, CdeResult? isCdeError)
	{
		// Same as the retry dialog but without Retry, for failures where retrying is not offered.
		var viewParams = new InterruptionViewParams();
		viewParams.DecisionTitle1 = UserText.Skip;
		viewParams.DecisionReaction1 = () =>
		{
			userAnswerHandler?.Invoke(true);
		};
		viewParams.DecisionTitle2 = UserText.SkipAll;
		viewParams.DecisionReaction2 = () =>
		{
			if (isCdeError != null)
				toSkipAll.Add((CdeResult)isCdeError);
			userAnswerHandler?.Invoke(false);
		};
		Trace.Instance.Confirmation(warningText, viewParams);
	}

	void CreateLoginInterruption(string warningText, Action<bool?> userAnswerHandler, Action login)
	{
		var viewParams = new InterruptionViewParams();
		viewParams.DecisionTitle1 = UserText.LogInTitle;
		// Log In does not answer the handler directly; the answer comes later from the login
		// callback, either as a retry or as a new dialog.
		viewParams.DecisionReaction1 = login;
		viewParams.DecisionTitle2 = UserText.SkipAll;
		viewParams.DecisionReaction2 = () =>
		{
			// Always records NO_LOGIN, whatever error kind led here.
			toSkipAll.Add(CdeResult.NO_LOGIN);
			userAnswerHandler?.Invoke(false);
		};
		Trace.Instance.Confirmation(warningText, viewParams);
	}
}
