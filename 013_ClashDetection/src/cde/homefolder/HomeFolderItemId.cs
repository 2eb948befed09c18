/*
 * Identifies a home-folder entry so it can be found again after the list is rebuilt. It uses
 * double dispatch: each model's IsThis(id) calls the overload here that matches the model's own
 * type. The Box id matches only a Box model whose shortcut path_id equals the stored id. The Forge
 * and Procore ids hold no data and match any model of their own kind.
 */
namespace cde.homefolder
{
	public class BoxHomeId : IHomeFolderItemId
	{
		private string shortcutId;
	
		public BoxHomeId(string shortcutId)
		{
			this.shortcutId = shortcutId;
		}

		public bool IsThis(HomeFolderBoxItemModel model)
		{
			return shortcutId == model.Shortcut.path_id;
		}

		public bool IsThis(HomeFolderProcoreItemModel model)
		{
			return false;
		}

		public bool IsThis(HomeFolderForgeItemModel model)
		{
			return false;
		}

		public bool IsSame(IHomeFolderItemId other)
		{
			// The as cast gives null for any other id kind or for null, so IsSame returns false in
			// those cases.
			var otherBoxId = other as BoxHomeId;
			if (otherBoxId == null)
			{
				return false;
			}
			return this.shortcutId == otherBoxId.shortcutId;
		}

	}

	public class ForgeHomeId : IHomeFolderItemId
	{
		public bool IsThis(HomeFolderBoxItemModel model)
		{
			return false;
		}

		public bool IsThis(HomeFolderProcoreItemModel model)
		{
			return false;
		}

		public bool IsThis(HomeFolderForgeItemModel model)
		{
			return true;
		}

		public bool IsSame(IHomeFolderItemId other)
		{
			return other is ForgeHomeId;
		}

	}

	public class ProcoreHomeId : IHomeFolderItemId
	{
		public bool IsThis(HomeFolderBoxItemModel model)
		{
			return false;
		}

		public bool IsThis(HomeFolderProcoreItemModel model)
		{
			return true;
		}

		public bool IsThis(HomeFolderForgeItemModel model)
		{
			return false;
		}

		public bool IsSame(IHomeFolderItemId other)
		{
			return other is ProcoreHomeId;
		}
	}
}
