using System.Collections.Generic;
using aux;
using ui.screens;

namespace cde.multioperations
{
	/// <summary>
	///     Context of sending documents to 2D: files are selected, and applying runs ToSheet2DProcess
	///     for the target sheet and path on the progress screen.
	/// </summary>
	public class ToSheet2DMultiOperationContext : BaseMultiOperationContext
	{
		private readonly ralveto.Project.Sheet targetSheet;
		private readonly List<string> targetPath;

		public override SuperTopToolbar.Connection SuperTopToolbarConnection { get; }

		public override bool IsAffectCDEItemFlags => true;

		public ToSheet2DMultiOperationContext(ralveto.Project.Sheet targetSheet, List<string> targetPath)
		{
			this.targetSheet = targetSheet;
			this.targetPath = targetPath;
			SuperTopToolbarConnection = new SuperTopToolbar.Connection(() => UserText.ToSheet2DCDEMultiOpDescription);
		}

		public override bool IsItemSelectable(BaseMultiOperationItem item) => !item.IsFolder;

		public override bool IsItemInteractable(BaseMultiOperationItem item) => true;

		protected override void ApplyChanges()
		{
			Singleton<ProgressScreenController>.Instance.QueueProcess(new ToSheet2DProcess(new HashSet<BaseMultiOperationItem>(selectedItems), targetSheet, targetPath));
		}

		public override MultiOperationType MultiOperationType
		{
			get { return MultiOperationType.To2D; }
		}
	}
}
