/*
 * Maps a host application's plugin capabilities to WPF visibility values for the option blocks and
 * checkboxes of the settings UI. Unsupported features are collapsed rather than hidden, so they
 * take no layout space.
 */
using System.Windows;

namespace BribeRo.Tabs
{
	public class VisualSettings
	{
		public Visibility SheetsBlockVisibility { get; private set; }
		public Visibility ModelsBlockVisibility { get; private set; }
		public Visibility PointCloudBlockVisibility { get; private set; }
		public Visibility ViewpointsCheckBoxVisibility { get; private set; }
		public Visibility TexturesCheckBoxVisibility { get; private set; }
		public Visibility GridsCheckBoxVisibility { get; private set; }
		public Visibility RoomsCheckBoxVisibility { get; private set; }
		public Visibility AreasCheckBoxVisibility { get; private set; }
		public Visibility LinesCheckBoxVisibility { get; private set; }
		public Visibility CurveTriangulationBlockVisibility { get; private set; }
		public Visibility UserPropertiesCheckBoxVisibility { get; private set; }

		/// <summary>
		/// Instances come only from `GetByHost`, and the private setters fix the values after
		/// creation.
		/// </summary>
		private VisualSettings() { }

		public static VisualSettings GetByHost(vim.HostApp.Id hostId)
		{
			// `ModelsBlockVisibility` is not set here, so it keeps the `Visibility` enum's
			// default, `Visible`.
			return new VisualSettings()
			{
				SheetsBlockVisibility = GetVisibility(vim.HostApp.IsPluginSupportSheets(hostId)),
				PointCloudBlockVisibility = GetVisibility(vim.HostApp.IsPluginSupportPointCloud(hostId)),
				CurveTriangulationBlockVisibility = GetVisibility(vim.HostApp.IsPluginSupporTriangulationQuality(hostId)),
				ViewpointsCheckBoxVisibility = GetVisibility(vim.HostApp.IsPluginSupportViewpoints(hostId)),
				TexturesCheckBoxVisibility = GetVisibility(vim.HostApp.IsPluginSupportRenderAppearence(hostId)),
				GridsCheckBoxVisibility = GetVisibility(vim.HostApp.IsPluginSupportGrids(hostId)),
				RoomsCheckBoxVisibility = GetVisibility(vim.HostApp.IsPluginSupportRooms(hostId)),
				AreasCheckBoxVisibility = GetVisibility(vim.HostApp.IsPluginSupportAreas(hostId)),
				LinesCheckBoxVisibility = GetVisibility(vim.HostApp.IsPluginSupportLines(hostId)),
				UserPropertiesCheckBoxVisibility = GetVisibility(vim.HostApp.IsPluginSupportUserProperties(hostId)),
			};
		}

		/// <summary>
		/// Converts a capability check into a visibility value, using `Collapsed` for unsupported
		/// features.
		/// </summary>
		private static Visibility GetVisibility(bool isVisible)
		{
			return isVisible ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}
