/*
 * Facade over a CDE info panel: refreshes it from a gallery item model, clears it, and raises open
 * and offline-toggle requests.
 */
using cde;
using cde.maingallery;
using System;

public interface ICdeInfoFassad
{
    event Action OnOpenAsDoc;

    event Action OnOpenFileFolder;

    event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;

    void HideAndClear();

    void Refresh(IMainGalleryItemModel model);
}
