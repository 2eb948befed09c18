/*
 * Contract for the view that shows a CDE item. It has refresh methods for name, icon, preview,
 * parameters, related issues and buttons, plus an observable loading flag and its current
 * CdeInfoState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ICdeInfoView
{
    CdeInfoState State { get; }

    void RefreshName(string objectName);

    void HideAndClear();

    /// <summary>
    /// The count is nullable, so the view can be refreshed without a known number.
    /// </summary>
    void RefreshRelatedIssues(int? count, Action ClickHandler);

    /// <summary>
    /// Takes the offline toggle's visibility, value and interactability as separate flags, plus a
    /// handler that receives a bool.
    /// </summary>
    void RefreshAvaliableOffline(bool show, bool state, bool interactable, Action<bool> ClickHandler);

    void RefreshAllCustomParams(List<paramData.IParamData> paramsData);

    void RefreshIcon(bool trueFolder_falseIcon, String extension);

    IEventedProperty<bool> loading { get; }

    void SetLoadingPreview();

    void RefreshPreviewImage(Texture2D texture);

    void RefreshOpenAsDocButton(Action ClickHandler);

    void RefreshOpenFileFolderButton(Action ClickHandler);
}
