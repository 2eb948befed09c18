/*
 * Tracks the chain of folders from a Box, Forge or Procore root down to an opened folder, for
 * display as a breadcrumb path. A PathSource holds an ordered list of elements and, while the
 * chain is still being fetched, an ILoadable that reports elements from the target folder upward.
 * Each received element is inserted at the front, so the list reads root first, and OnRefresh
 * fires after every change. GetPBElements turns the list into path builder elements. The clone
 * methods derive new paths that share a still-running loadable. Elements are mapped to ids through
 * double dispatch on IPathSourceElementIdProvider.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using amazon.lib;
using static amazon.lib.Box;
using static amazon.lib.Forge;
using static amazon.lib.Procore;
using cde.homefolder;
using cde.treetrace;
using cde.util;
using UnityEngine;
using Folder = amazon.lib.Procore.Folder;

namespace cde.maingallery
{
	[SuppressMessage("ReSharper", "UnusedParameter.Local")]
	public class PathSource
	{
		/// <summary>
		/// Identifies the folder the path leads to; IsSame compares path sources by this alone, not
		/// by their elements.
		/// </summary>
		private IMainGalleryItemId identity;

		/// <summary>
		/// Root-first chain of elements; TryGetShortcutElement only looks at index 0 for the root.
		/// </summary>
		private List<Element> loadedElements;

		/// <summary>
		/// The source still feeding elements; it is set to null once it reports completion, so
		/// finished paths and their later clones stop listening.
		/// </summary>
		private ILoadable loadable;

		/// <summary>
		/// Raised after each received element and on completion, so views can rebuild the
		/// breadcrumb.
		/// </summary>
		public event System.Action OnRefresh;

		/// <summary>
		/// Handlers are attached before Load because a loadable may dispatch synchronously: a
		/// BoxLoadable built from an already fetched folder emits its whole path and completes
		/// inside Load. A loadable that is already loading, as when a clone shares it, is not
		/// restarted.
		/// </summary>
		private PathSource(IMainGalleryItemId identity, List<Element> loadedElements, ILoadable loadable)
		{
			this.identity = identity;
			this.loadedElements = loadedElements ?? new List<Element>();
			this.loadable = loadable;
			if (loadable != null)
			{
				loadable.OnComplete += HandleLoadableComplete;
				loadable.OnReceivedElement += HandleLoadedElement;
				if (!loadable.IsLoading)
				{
					loadable.Load();
				}
			}
		}

		/// <summary>
		/// Returns a copy with the element added at the end. A shortcut element is a root, so it
		/// replaces the whole chain instead of extending it. Example: [R, A] plus B gives [R, A,
		/// B], while [R, A] plus shortcut S gives [S].
		/// </summary>
		public PathSource CloneAppendedWith(Element element)
		{
			PathSource pathSource = CreateClone(this);
			if (element.IsShortcut())
			{
				pathSource.loadedElements.Clear();
			}
			pathSource.loadedElements.Add(element);
			return pathSource;
		}

		/// <summary>
		/// Returns a copy cut back so that targetElement is its last element, dropping elements
		/// from the end one at a time. Example: [R, A, B, C] truncated until A gives [R, A]. If no
		/// element matches, every element is removed and the result is empty.
		/// </summary>
		public PathSource CloneTruncatedUntil(Element targetElement)
		{
			PathSource pathSource = CreateClone(this);
			Element element = ((pathSource.loadedElements.Count == 0) ? null : pathSource.loadedElements[pathSource.loadedElements.Count - 1]);
			// The Count test is checked first, so the loop stops on an empty list before the last
			// removed element is compared again.
			while (pathSource.loadedElements.Count > 0 && !element.IsSame(targetElement))
			{
				pathSource.loadedElements.Remove(element);
				if (pathSource.loadedElements.Count > 0)
				{
					element = pathSource.loadedElements[pathSource.loadedElements.Count - 1];
				}
			}
			return pathSource;
		}

		public bool ContainsLoadedElement(Element targetElement)
		{
			foreach (Element loadedElement in loadedElements)
			{
				if (loadedElement.IsSame(targetElement))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reports the element that follows the first match of targetElement. Example: in [R, A, B]
		/// the target A yields B. The target B, being last, yields false with null, and so does an
		/// absent target.
		/// </summary>
		public bool GetNextLoadedElement(Element targetElement, out Element nextElement)
		{
			bool targetFound = false;
			foreach (Element loadedElement in loadedElements)
			{
				if (targetFound)
				{
					nextElement = loadedElement;
					return true;
				}
				if (loadedElement.IsSame(targetElement))
				{
					targetFound = true;
				}
			}
			nextElement = null;
			return false;
		}

		/// <summary>
		/// Only the first element is checked, since a root shortcut starts the chain.
		/// </summary>
		public Element TryGetShortcutElement()
		{
			if (loadedElements.Count > 0 && loadedElements[0].IsShortcut())
			{
				return loadedElements[0];
			}
			return null;
		}

		public void ShowIn(ITreeTraceController controller)
		{
			controller.ShowPathFromSource(this);
		}

		/// <summary>
		/// Builds breadcrumb data in display order: the home element, then a loading indicator
		/// while the loadable still runs, then each loaded element, which adds itself as root,
		/// folder or error.
		/// </summary>
		public PathBuilderElements GetPBElements()
		{
			PathBuilderElementsBuilder pathBuilderElementsBuilder = new PathBuilderElementsBuilder();
			pathBuilderElementsBuilder.SetHome(new HomeElement());
			if (loadable != null && loadable.IsLoading)
			{
				pathBuilderElementsBuilder.SetLoading(new LoadingIndicatorElement());
			}
			foreach (Element loadedElement in loadedElements)
			{
				loadedElement.SendToPBElements(pathBuilderElementsBuilder);
			}
			return pathBuilderElementsBuilder.ToElements();
		}

		/// <summary>
		/// Equality follows identity alone, so two paths to the same folder match even if one has
		/// loaded fewer elements.
		/// </summary>
		public bool IsSame(PathSource other)
		{
			return identity.IsSame(other?.identity);
		}

		/// <summary>
		/// Loadables report from the opened folder upward toward the root, so inserting at the
		/// front keeps the list root first. A null element adds nothing but still triggers a
		/// refresh.
		/// </summary>
		private void HandleLoadedElement(Element element)
		{
			if (element != null)
			{
				loadedElements.Insert(0, element);
			}
			this.OnRefresh?.Invoke();
		}

		/// <summary>
		/// Detaches from the loadable and drops it, so the loading indicator disappears and clones
		/// made afterwards do not subscribe to it.
		/// </summary>
		private void HandleLoadableComplete()
		{
			loadable.OnComplete -= HandleLoadableComplete;
			loadable.OnReceivedElement -= HandleLoadedElement;
			loadable = null;
			this.OnRefresh?.Invoke();
		}

		/// <summary>
		/// Copies the element list but shares the loadable, so a clone made mid-load keeps
		/// receiving elements from the same fetch.
		/// </summary>
		private static PathSource CreateClone(PathSource pathSource)
		{
			return new PathSource(pathSource.identity, new List<Element>(pathSource.loadedElements), pathSource.loadable);
		}

		public static PathSource CreateForBox(amazon.lib.Box.Folder boxFolder)
		{
			return new PathSource(new BoxItemId(boxFolder.id), new List<Element>(), new BoxLoadable(boxFolder));
		}

		public static PathSource CreateForBox(string boxFolderId)
		{
			return new PathSource(new BoxItemId(boxFolderId), new List<Element>(), new BoxLoadable(boxFolderId));
		}

		/// <summary>
		/// A shortcut path needs no loading: it starts with just the shortcut's root element. Its
		/// parent id is the same "0" that BoxLoadable substitutes for a null folder id.
		/// </summary>
		public static PathSource CreateForBoxShortcut(vim.ProjectExternalLinks.Shortcut boxShortcut)
		{
			return new PathSource(new BoxItemId(boxShortcut.path_id), new List<Element>
			{
				new BoxElement(boxShortcut, "0")
			}, null);
		}

		public static PathSource CreateForProcore(Folder procoreFolder)
		{
			return new PathSource(new ProcoreItemId(procoreFolder.id), new List<Element>(), new ProcoreLoadable(procoreFolder));
		}

		public static PathSource CreateForProcore(long? procoreFolderId)
		{
			return new PathSource(new ProcoreItemId(procoreFolderId), new List<Element>(), new ProcoreLoadable(procoreFolderId));
		}

		/// <summary>
		/// The Procore shortcut path holds only the project root folder id, shown as a root element
		/// with no loadable.
		/// </summary>
		public static PathSource CreateForProcoreShortcut()
		{
			return new PathSource(new ProcoreItemId(Procore.ProjectRootFolderId), new List<Element>
			{
				new ProcoreElement(Procore.ProjectRootFolderId)
			}, null);
		}

		/// <summary>
		/// The Forge shortcut path has no folder id, so its identity and its single root element
		/// both carry null.
		/// </summary>
		public static PathSource CreateForForgeShortcut()
		{
			return new PathSource(new ForgeItemId(null), new List<Element>
			{
				new ForgeElement(null, isShortcut: true)
			}, null);
		}

		public static PathSource CreateForForge(FolderInfo forgeFolder)
		{
			return new PathSource(new ForgeItemId(forgeFolder.id), new List<Element>(), new ForgeLoadable(forgeFolder));
		}

		public static PathSource CreateForForge(string forgeFolderId)
		{
			return new PathSource(new ForgeItemId(forgeFolderId), new List<Element>(), new ForgeLoadable(forgeFolderId));
		}

		/// <summary>
		/// One Box path entry, built either from a folder item with its parent id or from a
		/// shortcut. Which one was supplied decides where Id comes from and how the element is
		/// shown.
		/// </summary>
		public class BoxElement : Element
		{
			private ItemShort item;

			private vim.ProjectExternalLinks.Shortcut shortcut;

			private string parentId;

			public string Id
			{
				get
				{
					// The item id is preferred; the shortcut's path_id is used only for elements
					// built from a shortcut.
					if (!(item != null))
					{
						return shortcut.path_id;
					}
					return item.id;
				}
			}

			public BoxElement(ItemShort item, string parentId)
			{
				this.item = item;
				this.parentId = parentId;
			}

			public BoxElement(vim.ProjectExternalLinks.Shortcut shortcut, string parentId)
			{
				this.shortcut = shortcut;
				this.parentId = parentId;
			}

			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut())
				{
					pbElements.SetCdeRoot(new BoxRootElement(shortcut));
				}
				else
				{
					pbElements.AddFolder(new BoxFolderElement(item, parentId, false));
				}
			}

			/// <summary>
			/// Box elements match by Id only, so an item and a shortcut carrying the same folder id
			/// count as the same.
			/// </summary>
			public override bool IsSame(Element other)
			{
				if (!(other is BoxElement boxElement))
				{
					return false;
				}
				string id = boxElement.Id;
				return Id == id;
			}

			/// <summary>
			/// For an item element, the shortcut lookup writes into the shortcut field through the
			/// out argument. A shortcut found this way is kept, and SendToPBElements later uses it
			/// to build the root element.
			/// </summary>
			public override bool IsShortcut()
			{
				if (shortcut != null)
				{
					return true;
				}
				return BoxHelper.TryGetShortcut(item.id, out shortcut);
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> identifier)
			{
				return identifier.TryGetId(this);
			}
		}

		/// <summary>
		/// Fetches a Box folder when only its id is known, then emits the folder and its ancestors
		/// as BoxElements, deepest first, stopping at the first shortcut.
		/// </summary>
		public class BoxLoadable : ILoadable
		{
			private BoxFolderLoader loader;

			private string folderId;

			private amazon.lib.Box.Folder folder;

			public event System.Action OnComplete;

			public event System.Action<Element> OnReceivedElement;

			/// <summary>
			/// Loading only while the folder request is in flight. A folder supplied up front is
			/// dispatched synchronously, so IsLoading stays false.
			/// </summary>
			public bool IsLoading => loader != null;

			public BoxLoadable(string folderId)
			{
				this.folderId = folderId;
				// A null id is replaced by "0", the id for which DispatchPathFromLoadedFolder does
				// not emit the folder itself.
				if (this.folderId == null)
				{
					this.folderId = "0";
				}
			}

			public BoxLoadable(amazon.lib.Box.Folder folder)
			{
				folderId = folder.id;
				this.folder = folder;
			}

			public void Load()
			{
				if (folder == null)
				{
					StartLoader();
				}
				else
				{
					DispatchPathFromLoadedFolder();
				}
			}

			/// <summary>
			/// Emits the folder, then walks path_collection from its last entry back to index 1,
			/// pairing each entry with the one before it as parent. Entry 0 is never emitted, only
			/// used as a parent. Example: entries [E0, E1, E2] for folder F give F, then E2 (parent
			/// E1), then E1 (parent E0). The walk stops earlier if an emitted entry has a shortcut.
			/// The front-inserted list becomes [E1, E2, F] or shorter.
			/// </summary>
			private void DispatchPathFromLoadedFolder()
			{
				vim.ProjectExternalLinks.Shortcut shortcut = null;
				// For folder "0", nothing is emitted for the folder itself and shortcut stays
				// null, so only path_collection can supply elements.
				if (folder.id != "0")
				{
					BoxHelper.TryGetShortcut(folder.id, out shortcut);
					this.OnReceivedElement?.Invoke(new BoxElement(folder, folder.parent?.id));
				}
				// A folder that is itself a shortcut is the root, so its ancestors are skipped.
				if (shortcut == null && folder.path_collection != null && folder.path_collection.entries.Count > 0)
				{
					for (int num = folder.path_collection.entries.Count - 1; num > 0; num--)
					{
						ItemShort itemShort = folder.path_collection.entries[num - 1];
						ItemShort itemShort2 = folder.path_collection.entries[num];
						BoxHelper.TryGetShortcut(itemShort2.id, out shortcut);
						this.OnReceivedElement?.Invoke(new BoxElement(itemShort2, itemShort.id));
						if (shortcut != null)
						{
							break;
						}
					}
				}
				// Completion follows the last element, so PathSource detaches only once the path
				// is final.
				this.OnComplete?.Invoke();
			}

			private void StartLoader()
			{
				loader = new BoxFolderLoader(folderId);
				loader.OnError += Loader_OnError;
				loader.OnSuccess += Loader_OnSuccess;
				loader.Load();
			}

			private void RemoveLoader()
			{
				loader.OnError -= Loader_OnError;
				loader.OnSuccess -= Loader_OnSuccess;
				loader.Dispose();
				loader = null;
			}

			private void Loader_OnSuccess(amazon.lib.Box.Folder folder, bool isOffline)
			{
				this.folder = folder;
				RemoveLoader();
				DispatchPathFromLoadedFolder();
			}

			/// <summary>
			/// A failed fetch yields a single error element followed by completion.
			/// </summary>
			private void Loader_OnError(ResultInfo result)
			{
				RemoveLoader();
				this.OnReceivedElement?.Invoke(new ErrorElement());
				this.OnComplete?.Invoke();
			}

			/// <summary>
			/// Compared by folder id only.
			/// </summary>
			public bool IsSame(ILoadable other)
			{
				if (!(other is BoxLoadable boxLoadable))
				{
					return false;
				}
				return folderId == boxLoadable.folderId;
			}
		}

		/// <summary>
		/// Forge path entry whose shortcut status is fixed at construction. A shortcut built
		/// without a folder has a null Id, so such root elements all match one another in IsSame.
		/// </summary>
		public class ForgeElement : Element
		{
			private FolderInfo folder;

			private bool isShortcut;

			public string Id { get; }

			public ForgeElement(FolderInfo folder, bool isShortcut)
			{
				this.folder = folder;
				Id = folder?.id;
				this.isShortcut = isShortcut;
			}

			public override bool IsSame(Element other)
			{
				if (!(other is ForgeElement forgeElement))
				{
					return false;
				}
				return Id == forgeElement.Id;
			}

			public override bool IsShortcut()
			{
				return isShortcut;
			}

			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut())
				{
					pbElements.SetCdeRoot(new ForgeRootElement());
					return;
				}
				pbElements.AddFolder(new ForgeFolderElement(folder, false));
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> identifier)
			{
				return identifier.TryGetId(this);
			}
		}

		/// <summary>
		/// Runs up to three loaders in sequence: top-level folders, then folder info when only an
		/// id is known, then the folder's ancestors. The folder and each ancestor are emitted as
		/// they arrive. A successful path load ends with a root shortcut element before completion.
		/// </summary>
		public class ForgeLoadable : ILoadable
		{
			private ForgeTopFoldersLoader topFoldersLoader;

			private ForgeFolderInfoLoader folderLoader;

			private ForgePathLoader pathLoader;

			private List<FolderInfo> topFolders;

			private string folderId;

			private FolderInfo folder;

			public ForgeLoadable(string folderId)
			{
				this.folderId = folderId;
			}

			public ForgeLoadable(FolderInfo folder)
			{
				this.folder = folder;
				folderId = folder?.id;
			}

			private void DispatchErrorElement()
			{
				this.OnReceivedElement?.Invoke(new ErrorElement());
			}

			private void DispatchShortcutElement()
			{
				this.OnReceivedElement?.Invoke(new ForgeElement(null, isShortcut: true));
			}

			/// <summary>
			/// A folder without a parent id counts as a shortcut; otherwise it counts only if its
			/// id is among the loaded top folders. Example: a folder with parent_folder_id set and
			/// no matching id in topFolders gives false, as does a null topFolders.
			/// </summary>
			private bool CheckIsShortcut(FolderInfo folder)
			{
				if (!string.IsNullOrEmpty(folder.parent_folder_id))
				{
					return topFolders?.Exists((FolderInfo x) => folder.id == x.id) == true;
				}
				return true;
			}

			private void StartTopFoldersLoader()
			{
				topFoldersLoader = new ForgeTopFoldersLoader();
				topFoldersLoader.Load(HandleTopFoldersLoaded);
			}

			/// <summary>
			/// A failed top-folder load (null) keeps any earlier list or falls back to an empty
			/// one. With an empty list, every folder that has a parent id counts as not a shortcut.
			/// </summary>
			private void HandleTopFoldersLoaded(List<FolderInfo> folders)
			{
				topFoldersLoader = null;
				if (folders != null)
				{
					topFolders = folders;
				}
				else if (topFolders == null)
				{
					topFolders = new List<FolderInfo>();
				}
				// Without a folder object, the folder info is fetched first, and its success
				// handler continues with the same emit and path-load steps.
				if (folder == null)
				{
					StartFolderLoader();
					return;
				}
				this.OnReceivedElement?.Invoke(new ForgeElement(folder, CheckIsShortcut(folder)));
				StartPathLoader();
			}

			private void StartFolderLoader()
			{
				folderLoader = new ForgeFolderInfoLoader(folderId);
				folderLoader.OnError += FolderLoader_OnError;
				folderLoader.OnSuccess += FolderLoader_OnSuccess;
				folderLoader.Load();
			}

			private void FolderLoader_OnSuccess(FolderInfo folder, bool isOffline)
			{
				this.folder = folder;
				RemoveFolderLoader();
				this.OnReceivedElement?.Invoke(new ForgeElement(folder, CheckIsShortcut(folder)));
				StartPathLoader();
			}

			/// <summary>
			/// A failed folder-info load emits an error element and does not start the path loader.
			/// </summary>
			private void FolderLoader_OnError(ResultInfo result)
			{
				RemoveFolderLoader();
				DispatchErrorElement();
			}

			private void RemoveFolderLoader()
			{
				folderLoader.OnError -= FolderLoader_OnError;
				folderLoader.OnSuccess -= FolderLoader_OnSuccess;
				folderLoader.Dispose();
				folderLoader = null;
			}

			private void StartPathLoader()
			{
				pathLoader = new ForgePathLoader(folder, topFolders);
				pathLoader.OnError += PathLoader_OnError;
				pathLoader.OnSuccess += PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData += PathLoader_OnRefreshWithData;
				pathLoader.StartLoading();
			}

			private void PathLoader_OnError()
			{
				RemovePathLoader();
				DispatchErrorElement();
				this.OnComplete?.Invoke();
			}

			/// <summary>
			/// A successful path load ends the chain with a root shortcut element, which the
			/// PathSource inserts at the front of its list.
			/// </summary>
			private void PathLoader_OnSuccess()
			{
				RemovePathLoader();
				DispatchShortcutElement();
				this.OnComplete?.Invoke();
			}

			private void PathLoader_OnRefreshWithData(FolderInfo loadedFolder)
			{
				this.OnReceivedElement?.Invoke(new ForgeElement(loadedFolder, CheckIsShortcut(loadedFolder)));
			}

			private void RemovePathLoader()
			{
				pathLoader.OnError -= PathLoader_OnError;
				pathLoader.OnSuccess -= PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData -= PathLoader_OnRefreshWithData;
				pathLoader.Clear();
				pathLoader = null;
			}

			/// <summary>
			/// True while any of the three loaders is active; each handler clears its loader field
			/// before starting the next one.
			/// </summary>
			public bool IsLoading
			{
				get
				{
                    if (folderLoader == null && pathLoader == null)
                    {
                        return topFoldersLoader != null;
                    }
                    return true;
				}
			}

			public event System.Action OnComplete;

			public event System.Action<Element> OnReceivedElement;

			public bool IsSame(ILoadable other)
			{
				if (!(other is ForgeLoadable forgeLoadable))
				{
					return false;
				}
				return folderId == forgeLoadable.folderId;
			}

			/// <summary>
			/// Every load begins with the top folders, even when the folder object is already
			/// known, because CheckIsShortcut needs them.
			/// </summary>
			public void Load()
			{
				StartTopFoldersLoader();
			}
		}

		public abstract class Element
		{
			public abstract void SendToPBElements(IPBElementsBuilder pbElements);

			/// <summary>
			/// True if this element is a shortcut (in that case, it is a root element).
			/// False otherwise.
			/// </summary>
			public abstract bool IsShortcut();

			public abstract bool IsSame(Element other);

			public abstract T TryGetId<T>(IPathSourceElementIdProvider<T> idProvider);
		}

		/// <summary>
		/// Marks a failed load. Any two error elements are equal, and the shown id providers return
		/// null for it.
		/// </summary>
		public class ErrorElement : Element
		{
			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				pbElements.SetError(new ErrorLoadingIndicatorElement());
			}

			public override bool IsSame(Element other)
			{
				return other is ErrorElement;
			}

			public override bool IsShortcut()
			{
				return false;
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> idProvider)
			{
				return idProvider.TryGetId(this);
			}
		}

		/// <summary>
		/// Procore path entry built from a full folder or from a bare id. The id-only form, used
		/// for the project root shortcut, has no folder and so counts as a shortcut.
		/// </summary>
		public class ProcoreElement : Element
		{
			private Folder folder;

			public long? Id { get; }

			public ProcoreElement(long? id)
			{
				Id = id;
			}

			public ProcoreElement(Folder folder)
			{
				this.folder = folder;
				Id = folder.id;
			}

			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut())
				{
					pbElements.SetCdeRoot(new ProcoreRootElement());
				}
				else
				{
					pbElements.AddFolder(new ProcoreFolderElement(folder, false));
				}
			}

			public override bool IsSame(Element other)
			{
				if (!(other is ProcoreElement procoreElement))
				{
					return false;
				}
				// Any two shortcut elements are equal regardless of id, so the id-only root
				// matches a folder whose parent is the project root.
				if (IsShortcut() && procoreElement.IsShortcut())
				{
					return true;
				}
				return Id == procoreElement.Id;
			}

			/// <summary>
			/// A folder is a shortcut when its parent is the project root folder; the nullable
			/// comparison below needs equal values with both present. A missing folder, or a folder
			/// without a parent id, also counts as a shortcut.
			/// </summary>
			public override bool IsShortcut()
			{
				if (folder != null && folder.parent_id.HasValue)
				{
					long? parent_id = folder.parent_id;
					long? projectRootFolderId = Procore.ProjectRootFolderId;
					return parent_id.GetValueOrDefault() == projectRootFolderId.GetValueOrDefault() && parent_id.HasValue == projectRootFolderId.HasValue;
				}
				return true;
			}

			/// <summary>
			/// Shows the id and name when a folder is present, otherwise just the id.
			/// </summary>
			public override string ToString()
			{
				if (folder != null)
				{
					return folder.id.ToString() + " " + folder.name;
				}
				return Id.ToString();
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> identifier)
			{
				return identifier.TryGetId(this);
			}
		}

		/// <summary>
		/// Fetches the folder when only its id is known, emits it, then lets ProcorePathLoader emit
		/// each ancestor as it loads. Unlike Forge, no extra root element is added on success.
		/// </summary>
		public class ProcoreLoadable : ILoadable
		{
			private ProcoreFolderLoader folderLoader;

			private ProcorePathLoader pathLoader;

			private long? folderId;

			private Folder folder;

			public event System.Action OnComplete;

			public event System.Action<Element> OnReceivedElement;

			/// <summary>
			/// Loading while either the folder request or the path request runs.
			/// </summary>
			public bool IsLoading
			{
				get
				{
					if (folderLoader == null)
					{
						return pathLoader != null;
					}
					return true;
				}
			}

			public ProcoreLoadable(long? folderId)
			{
				this.folderId = folderId;
			}

			public ProcoreLoadable(Folder folder)
			{
				folderId = folder.id;
				this.folder = folder;
			}

			public void Load()
			{
				if (folder == null)
				{
					StartFolderLoader();
					return;
				}
				this.OnReceivedElement?.Invoke(new ProcoreElement(folder));
				StartPathLoader();
			}

			private void StartFolderLoader()
			{
				folderLoader = new ProcoreFolderLoader(folderId);
				folderLoader.OnError += FolderLoader_OnError;
				folderLoader.OnSuccess += FolderLoader_OnSuccess;
				folderLoader.Load();
			}

			private void FolderLoader_OnSuccess(Folder folder, bool isOffline)
			{
				this.folder = folder;
				RemoveFolderLoader();
				this.OnReceivedElement?.Invoke(new ProcoreElement(folder));
				StartPathLoader();
			}

			private void FolderLoader_OnError(ResultInfo result)
			{
				RemoveFolderLoader();
				DispatchErrorElement();
			}

			private void RemoveFolderLoader()
			{
				folderLoader.OnError -= FolderLoader_OnError;
				folderLoader.OnSuccess -= FolderLoader_OnSuccess;
				folderLoader.Dispose();
				folderLoader = null;
			}

			private void StartPathLoader()
			{
				pathLoader = new ProcorePathLoader(folder);
				pathLoader.OnError += PathLoader_OnError;
				pathLoader.OnSuccess += PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData += PathLoader_OnRefreshWithData;
				pathLoader.StartLoading();
			}

			private void PathLoader_OnRefreshWithData(Folder loadedFolder)
			{
				this.OnReceivedElement?.Invoke(new ProcoreElement(loadedFolder));
			}

			private void PathLoader_OnSuccess()
			{
				RemovePathLoader();
				this.OnComplete?.Invoke();
			}

			private void PathLoader_OnError()
			{
				RemovePathLoader();
				DispatchErrorElement();
				this.OnComplete?.Invoke();
			}

			private void RemovePathLoader()
			{
				pathLoader.OnError -= PathLoader_OnError;
				pathLoader.OnSuccess -= PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData -= PathLoader_OnRefreshWithData;
				pathLoader.Clear();
				pathLoader = null;
			}

			private void DispatchErrorElement()
			{
				this.OnReceivedElement?.Invoke(new ErrorElement());
			}

			/// <summary>
			/// Ids match when both hold equal values or both are null.
			/// </summary>
			public bool IsSame(ILoadable other)
			{
				if (other is ProcoreLoadable procoreLoadable)
				{
					long? num = folderId;
					long? num2 = procoreLoadable.folderId;
					if (num.GetValueOrDefault() == num2.GetValueOrDefault())
					{
						return num.HasValue == num2.HasValue;
					}
					return false;
				}
				return false;
			}
		}

		/// <summary>
		/// Contract between PathSource and a background path fetch. OnReceivedElement delivers
		/// elements from the opened folder upward, and OnComplete ends the PathSource's
		/// subscription.
		/// </summary>
		public interface ILoadable
		{
			event System.Action OnComplete;

			event System.Action<Element> OnReceivedElement;

			void Load();

			bool IsSame(ILoadable other);

			bool IsLoading { get; }
		}
	}
}
