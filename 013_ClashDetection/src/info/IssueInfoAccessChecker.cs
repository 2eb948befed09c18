/*
 * Grants access to one operation on one marker only when change operations are globally enabled
 * and MarkersHelper enables the operation for that marker. While RFI integration is active,
 * markers that ProcoreHelper.IsProcore accepts must also pass
 * IsMarkerEditOperationAllowedForProcore.
 */
using static vim.Marker;
using aux;

namespace info
{
	using Marker = vim.Marker;
	public class IssueInfoAccessChecker : IAccessChecker
	{
		private OP operation;
		private Marker marker;

		public IssueInfoAccessChecker(Marker marker, OP operation)
		{
			this.operation = operation;
			this.marker = marker;
		}

		bool IAccessChecker.HasAccess()
		{
			bool result =
				GlobalObservers.isChangeOperationsEnabled.Value
				&& MarkersHelper.IsEnabled(operation, marker);

			if (ProcoreHelper.IsRFIIntegrationActive && ProcoreHelper.IsProcore(marker))
			{
				result = result && ProcoreHelper.IsMarkerEditOperationAllowedForProcore(operation);
			}

			return result;
		}
	}
}
