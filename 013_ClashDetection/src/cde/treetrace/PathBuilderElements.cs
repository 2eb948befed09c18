using System.Collections.Generic;

namespace cde.treetrace
{
	/// <summary>
	/// What the path (tree trace) shows, in order: home, the storage's root, its folders, then a
	/// loading or error mark. Any of them may be missing. Written from its producers
	/// (ConnectBoxPathBuilder, PathSource through PathBuilderElementsBuilder).
	/// </summary>
	public sealed class PathBuilderElements
	{
		public HomeElement Home { get; }
		public CollapsableElement CdeRoot { get; }
		public IReadOnlyList<CollapsableElement> Folders { get; }
		public LoadingIndicatorElement Loading { get; }
		public ErrorLoadingIndicatorElement Error { get; }

		public PathBuilderElements(HomeElement home, CollapsableElement cdeRoot, IEnumerable<CollapsableElement> folders,
			LoadingIndicatorElement loading = null, ErrorLoadingIndicatorElement error = null)
		{
			Home = home;
			CdeRoot = cdeRoot;
			Folders = folders != null ? new List<CollapsableElement>(folders) : new List<CollapsableElement>();
			Loading = loading;
			Error = error;
		}
	}

	/// <summary>
	/// Collects the elements that a path source's loaded elements send (IPBElementsBuilder), then
	/// gives them as PathBuilderElements. A later root or mark replaces an earlier one; folders add up.
	/// </summary>
	public sealed class PathBuilderElementsBuilder : IPBElementsBuilder
	{
		HomeElement home;
		CollapsableElement cdeRoot;
		readonly List<CollapsableElement> folders = new List<CollapsableElement>();
		LoadingIndicatorElement loading;
		ErrorLoadingIndicatorElement error;

		public void AddFolder(BoxFolderElement element) => folders.Add(element);
		public void AddFolder(ProcoreFolderElement element) => folders.Add(element);
		public void AddFolder(ForgeFolderElement element) => folders.Add(element);

		public void SetCdeRoot(BoxRootElement element) => cdeRoot = element;
		public void SetCdeRoot(ProcoreRootElement element) => cdeRoot = element;
		public void SetCdeRoot(ForgeRootElement element) => cdeRoot = element;

		public void SetHome(HomeElement element) => home = element;

		public void SetLoading(LoadingIndicatorElement element) => loading = element;
		public void SetError(ErrorLoadingIndicatorElement element) => error = element;

		public PathBuilderElements ToElements()
		{
			return new PathBuilderElements(home, cdeRoot, folders, loading, error);
		}
	}
}
