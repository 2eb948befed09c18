/*
 * Allows editing only while change operations are enabled and ManageIssuePreset is permitted.
 */
using vim;

namespace info
{
	using Marker = vim.Marker;
	public class StampTemplateInfoAccessChecker : IAccessChecker
	{
		bool IAccessChecker.HasAccess()
		{
			return GlobalObservers.isChangeOperationsEnabled.Value && Marker.api.IsEnable(null, Marker.OP.ManageIssuePreset);
		}
	}
}
