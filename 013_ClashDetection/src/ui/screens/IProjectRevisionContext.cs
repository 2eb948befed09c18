namespace ui.screens
{
	/// <summary>
	/// The project whose revisions the history panel lists: a gallery item or the loaded project
	/// (ProjectRevisionsScreen's two wrappers). Written from its implementers and users.
	/// </summary>
	public interface IProjectRevisionContext
	{
		string Id { get; }
		bool IsCloud { get; }
		string Title { get; }
		bool IsCacheValid { get; }
		string CacheRevision { get; }
		ralveto.ProjectReference Reference { get; }
	}
}
