/*
 * Wraps Box shortcuts and Forge and Procore project titles as home-folder list entries behind one
 * interface. Each method passes this to the opener, detacher, view or id, so the overload for the
 * concrete type does the work and callers never test the type. Titles are fixed values, except the
 * Box title, which is read from its shortcut. IntegrationTitle is fetched from the matching helper
 * on every access.
 */
using vim;

namespace cde.homefolder
{
	/// <summary>
	/// Adapter для представления в HomeFolder
	/// Нужно, чтобы там показывать Box, Procore и Forge сущности
	/// без привязки к конкретным сущностям внешних библиотек.
	/// </summary>
	public class HomeFolderBoxItemModel : IHomeFolderItemModel
	{
		/// <summary>
		/// Shortcut?.name gives null instead of throwing when the model was built with a null
		/// shortcut.
		/// </summary>
		public string Title => Shortcut?.name;
		public string IntegrationTitle => BoxHelper.GetCde().nn.ProviderReadable();

		public ProjectExternalLinks.Shortcut Shortcut { get; private set; }

		public HomeFolderBoxItemModel(ProjectExternalLinks.Shortcut shortcut)
		{
			Shortcut = shortcut;
		}

		public void Open(HomeFolderItemOpener opener)
		{
			opener.Open(this);
		}

		public void Detach(HomeFolderItemDetacher detacher)
		{
			detacher.Detach(this);
		}

		public void ShowIn(HomeFolderItem view)
		{
			view.Show(this);
		}

		public bool IsThis(IHomeFolderItemId id)
		{
			// A null id matches nothing; otherwise the id decides. For example, a ProcoreHomeId
			// accepts any Procore model, while a BoxHomeId accepts only a shortcut with an equal
			// path_id.
			return id != null && id.IsThis(this);
		}
	}

	public class HomeFolderForgeItemModel : IHomeFolderItemModel
	{
		public string Title { get; private set; }
		public string IntegrationTitle => ForgeHelper.GetCde().nn.ProviderReadable();

		public HomeFolderForgeItemModel(string projectTitle)
		{
			Title = projectTitle;
		}

		public void Open(HomeFolderItemOpener opener)
		{
			opener.Open(this);
		}

		public void Detach(HomeFolderItemDetacher detacher)
		{
			detacher.Detach(this);
		}

		public void ShowIn(HomeFolderItem view)
		{
			view.Show(this);
		}

		public bool IsThis(IHomeFolderItemId id)
		{
			return id != null && id.IsThis(this);
		}
	}

	public class HomeFolderProcoreItemModel : IHomeFolderItemModel
	{
		public string Title { get; private set; }
		public string IntegrationTitle => ProcoreHelper.GetCde().nn.ProviderReadable();

		public HomeFolderProcoreItemModel(string procoreProjectTitle)
		{
			Title = procoreProjectTitle;
		}

		public void Open(HomeFolderItemOpener opener)
		{
			opener.Open(this);
		}

		public void Detach(HomeFolderItemDetacher detacher)
		{
			detacher.Detach(this);
		}

		public void ShowIn(HomeFolderItem view)
		{
			view.Show(this);
		}

		public bool IsThis(IHomeFolderItemId id)
		{
			return id != null && id.IsThis(this);
		}
	}
}
