using amazon.lib;
using aux;

namespace cde.homefolder
{
	/// <summary>
	/// Detaches a home folder entry from the project after the user confirms, as the integration
	/// screens do: a Box shortcut is removed, a Forge or Procore project is detached. A failure is
	/// reported with the integration's own text.
	/// </summary>
	public class HomeFolderItemDetacher
	{
		public void Detach(HomeFolderBoxItemModel model)
		{
			Confirm(UserText.DisconnectBoxFolderWarning, () =>
				BoxHelper.RequestRemoveShortcut(model.Shortcut, (resultInfo) =>
				{
					if (!resultInfo.IsOk)
						Trace.Error(string.Format(UserText.FailedToDisconnectBoxFolderFormat, resultInfo.ToString()));
				}));
		}

		public void Detach(HomeFolderForgeItemModel model)
		{
			Confirm(UserText.DisconnectForgeIntegrationWarning, () =>
				ForgeHelper.RequestDetachProject((resultInfo) =>
				{
					if (!resultInfo.IsOk)
						Trace.Error(UserText.FailedToDisconnectForgeProject);
				}));
		}

		/// <summary>
		/// Detaching the project also ends the RFI integration when it is on, and the warning says so.
		/// </summary>
		public void Detach(HomeFolderProcoreItemModel model)
		{
			var warning = ProcoreHelper.IsRFIIntegrationActive ? UserText.DisableProcoreIntegrationFullyWarning : UserText.DisableProcoreCDEOnlyWarning;
			Confirm(warning, () =>
				ProcoreHelper.RequestDetachProject((resultInfo) =>
				{
					if (!resultInfo.IsOk)
						Trace.Error(UserText.FailedToDisconnectProcoreProject);
				}));
		}

		static void Confirm(string warning, System.Action onConfirmed)
		{
			MessageBoxPopup.Instance.ShowConfirmation(warning, UserText.Disconnect, UserText.Cancel, (isConfirmed) =>
			{
				if (isConfirmed)
					onConfirmed();
			});
		}
	}
}
