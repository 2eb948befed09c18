/*
 * Wraps TransferSettings.RequestNewProject as an ILoader. It sends the project reference and
 * license id given to the constructor, and passes on only the response.
 */
using amazon.lib;
using loader;
using ralveto;

namespace settings.transfer.import
{
	public class ImportSettingsForNewProjectRightsLoader : ILoader<TransferSettings.Responce>
	{
		private ProjectReference projectReference;
		private string licenseUuid;

		public ImportSettingsForNewProjectRightsLoader(ProjectReference projectReference, string licenseUuid)
		{
			this.projectReference = projectReference;
			this.licenseUuid = licenseUuid;
		}

		public void Load(System.Action<TransferSettings.Responce> loadHandler)
		{
			TransferSettings.RequestNewProject(projectReference, licenseUuid, (result, responce) =>
			{
				// The result argument is dropped, so the handler has to judge success from the
				// response alone.
				loadHandler(responce);
			});
		}
	}
}
