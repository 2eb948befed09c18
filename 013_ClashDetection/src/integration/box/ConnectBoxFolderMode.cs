/*
 * Drives the Box folder-picking screen: Activate binds a view, logs in to Box and loads the root
 * folder, then view events open folders, refresh, connect one folder or cancel. Each Box action
 * first goes through the login window, and every login callback returns early if Clear has already
 * unbound the view. At most one folder loader and one connect request live at a time, and starting
 * a new one removes the old. A successful connect or a cancel raises OnHideNeeded, and Clear drops
 * the subscriptions and the view.
 */
using vim;
using ui.profile;
using amazon.lib;
using cde;
using cde.util;
using System;
using System.Collections.Generic;
using aux;

namespace integration.box
{
    public class ConnectBoxFolderMode
    {
        public event Action OnHideNeeded;

        ConnectBoxFolderModeView view = null;
        ConnectBoxFolderRequest connectRequest;
        BoxFolderLoader folderLoader;

        /// <summary>
        /// Last folder loaded successfully; refresh reopens it, and Clear does not reset it.
        /// </summary>
        ConnectBoxFolderItemModel currentFolder;

        public void Activate(ConnectBoxFolderModeView view)
        {
            this.view = view;

            SubscribeToView();

            // Resets the view before login: no folder trail, no connect spinner, and the loading
            // state shown.
            view.SetTreeTraceFolder(null);
            view.SetConnectionProgressVisible(false);
            view.ShowLoadingFolders();

            Action<bool> loginDone = (isLoggedIn) =>
            {
                if (this.view == null)
                {
                    return;
                }

                if (isLoggedIn)
                {
                    StartLoadingRootFolder();
                }
                else
                {
                    view.ShowError(BoxHelper.NotLoggedInText);
                }
            };

            Singleton<IntegrationLoginWindow>.Instance.LoginToBox(loginDone, false);
        }

        /// <summary>
        /// Cancels any pending load and connect before hiding, so their handlers cannot touch the
        /// view after it is set to null. It assumes Activate bound a view, since view is used
        /// without a check.
        /// </summary>
        public void Clear()
        {
            TryRemoveFolderLoader();
            TryRemoveConnectRequest();

            view.SetConnectionProgressVisible(false);
            view.Hide();

            UnsubscribeFromView();

            view = null;
        }

        // MARK: - Folder loading

        List<ConnectBoxFolderItemModel> GetFolderModels(Box.Folder folder)
        {
            // Keeps only entries that BoxHelper.CheckIsFolder accepts, in their listed order; for
            // two folders and one file the list has two rows. Callers must ensure item_collection
            // is not null.
            var result = new List<ConnectBoxFolderItemModel>();

            foreach (var item in folder.item_collection.entries)
            {
                if (BoxHelper.CheckIsFolder(item))
                {
                    var itemModel = new ConnectBoxFolderItemModel(item);

                    result.Add(itemModel);
                }
            }

            return result;
        }

        // MARK: - Subscriptions

        void SubscribeToView()
        {
            view.OnOpenRootRequested += HandleOpenRootRequested;
            view.OnConnectFolderRequested += HandleConnectFolderRequested;
            view.OnOpenFolderRequested += HandleOpenFolderRequested;
            view.OnCancelRequested += HandleCancelRequested;
            view.OnRefreshRequested += HandleRefreshRequested;
        }

        void UnsubscribeFromView()
        {
            view.OnOpenRootRequested -= HandleOpenRootRequested;
            view.OnConnectFolderRequested -= HandleConnectFolderRequested;
            view.OnOpenFolderRequested -= HandleOpenFolderRequested;
            view.OnCancelRequested -= HandleCancelRequested;
            view.OnRefreshRequested -= HandleRefreshRequested;
        }

        // MARK: - Loading

        void StartLoadingRootFolder()
        {
            StartLoadingFolder("0");
        }

        void StartLoadingFolder(string folderId)
        {
            // Drops any loader still running so only the newest request can report back; otherwise
            // a slow earlier load could overwrite the list.
            TryRemoveFolderLoader();

            folderLoader = new BoxFolderLoader(folderId);
            folderLoader.OnError += HandleFolderLoadError;
            folderLoader.OnSuccess += HandleFolderLoaded;

            folderLoader.Load();
        }

        void TryRemoveFolderLoader()
        {
            if (folderLoader != null)
            {
                folderLoader.OnError -= HandleFolderLoadError;
                folderLoader.OnSuccess -= HandleFolderLoaded;
                folderLoader.Dispose();

                folderLoader = null;
            }
        }

        void HandleFolderLoaded(Box.Folder folder, bool isOffline)
        {
            // A result marked offline is shown as a load failure rather than listed.
            if (isOffline)
            {
                HandleFolderLoadError();

                return;
            }

            // Stored before the emptiness check so an empty folder can still be refreshed and
            // shown in the trail.
            currentFolder = new ConnectBoxFolderItemModel(folder);

            // A null collection counts as empty, which also keeps GetFolderModels from reading it.
            if (folder.item_collection == null || folder.item_collection.entries.Count == 0)
            {
                view.ShowEmpty();
            }
            else
            {
                view.ShowFolders(GetFolderModels(folder));
            }

            view.SetTreeTraceFolder(currentFolder);

            TryRemoveFolderLoader();
        }

        void HandleFolderLoadError(ResultInfo result)
        {
            HandleFolderLoadError();
        }

        void HandleFolderLoadError()
        {
            view.ShowError(UserText.FailedToLoadBoxFoldersList);

            TryRemoveFolderLoader();
        }

        // MARK: - ConnectBoxFolderScreenView's events

        void HandleOpenRootRequested()
        {
            Action<bool> loginDone = (isLoggedIn) =>
            {
                if (view == null)
                {
                    return;
                }

                if (isLoggedIn)
                {
                    view.ShowLoadingFolders();
                    StartLoadingRootFolder();
                }
                else
                {
                    view.ShowError(BoxHelper.NotLoggedInText);
                }
            };

            Singleton<IntegrationLoginWindow>.Instance.LoginToBox(loginDone, false);
        }

        void HandleOpenFolderRequested(Box.ItemShort folder)
        {
            Action<bool> loginDone = (isLoggedIn) =>
            {
                if (view == null)
                {
                    return;
                }

                if (isLoggedIn)
                {
                    view.ShowLoadingFolders();
                    StartLoadingFolder(folder.id);
                }
                else
                {
                    view.ShowError(BoxHelper.NotLoggedInText);
                }
            };

            Singleton<IntegrationLoginWindow>.Instance.LoginToBox(loginDone, false);
        }

        void HandleConnectFolderRequested(Box.ItemShort folder)
        {
            Action<bool> loginDone = (isLoggedIn) =>
            {
                if (view == null)
                {
                    return;
                }

                if (isLoggedIn)
                {
                    // The request is created only after login succeeds; the spinner then stays on
                    // until the created or error handler hides it.
                    connectRequest = new ConnectBoxFolderRequest(folder, HandleShortcutCreated, HandleShortcutCreationError);
                    connectRequest.Call();

                    view.SetConnectionProgressVisible(true);
                }
                else
                {
                    view.ShowError(BoxHelper.NotLoggedInText);
                }
            };

            // Cancels an earlier connect before logging in, so two clicks cannot leave two
            // requests running.
            TryRemoveConnectRequest();

            Singleton<IntegrationLoginWindow>.Instance.LoginToBox(loginDone, false);
        }

        void TryRemoveConnectRequest()
        {
            if (connectRequest != null)
            {
                connectRequest.Cancel();
                connectRequest = null;
            }
        }

        void HandleShortcutCreated()
        {
            view.SetConnectionProgressVisible(false);

            OnHideNeeded?.Invoke();
        }

        /// <summary>
        /// On failure the screen stays open so the user can pick again, and the error text is shown
        /// in a message box.
        /// </summary>
        void HandleShortcutCreationError(string errorStr)
        {
            view.SetConnectionProgressVisible(false);

            MessageBoxPopup.Instance.ShowError(errorStr);
        }

        void HandleCancelRequested()
        {
            OnHideNeeded?.Invoke();
        }

        void HandleRefreshRequested()
        {
            // Does nothing until a folder has loaded; otherwise it reopens that folder with a
            // fresh login check, using the model's Item, which for a loaded folder is that folder
            // itself.
            if (currentFolder != null)
            {
                HandleOpenFolderRequested(currentFolder.Item);
            }
        }
    }
}
