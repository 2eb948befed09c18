/*
 * Base for stamp template field editors: it holds the preset and its optional parent, and fixes
 * the access check to StampTemplateInfoAccessChecker.
 */
using aux;

namespace info
{
	public abstract class StampTemplateSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA> : CommonSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA, IAccessChecker>
	{
		protected vim.MarkerPreset mainData;
		protected vim.MarkerPreset parentData;

		protected override bool canSelectNoneOnEdit => true;
		
		protected StampTemplateSingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(new StampTemplateInfoAccessChecker())
		{
			this.mainData = mainData;
			this.parentData = parentData;
			// Init runs before any subclass constructor body, so subclass fields such as
			// stampExistsChecker or isStampsCategory still hold their defaults at this point.
			Init();
		}

		protected override bool HasDataForController()
		{
			return true;
		}
	}
}
