/*
 * When switched on, passes only markers that StampsHelper.IsStamp3D accepts; when off, passes
 * every marker.
 */
using vim;
using aux;
using services;

namespace issue.filter.custom
{
	using Marker = vim.Marker;
	public class Stamps3DOnlyCustomCoreFilter : ICoreFilter
	{
		/// <summary>
		/// Returns true only when the state actually changed.
		/// </summary>
		public bool SetActive(bool value)
		{
			if (IsActive != value)
			{
				IsActive = value;
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool MatchFilter(Marker marker)
		{
			if (!IsActive)
			{
				return true;
			}
			else
			{
				return StampsHelper.IsStamp3D(marker);
			}
		}

		#region ICoreFilter

		public bool IsActive { get; private set; }

		#endregion 
	}
}
