/*
 * Contract for the UI shown while a file loads and for each failure case. Each failure handler
 * receives the action to run again, the optional load result, and the success handler for that
 * result.
 */
using System;
using RTLTMPro;
using iGUI;
using loader;

public interface ILoadingUI
{
    void ShowLoadingState();
    void HandleNoLogin(NN<ICde> cde, Action login, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);

    void HandleNoAccess(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleOffline(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleServerError(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);

    void HandleBodyNull();
    void HandleUnexpectedError(string extraReason);
}
