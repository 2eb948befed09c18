/*
 * Wraps a project entry for the settings-transfer screens, holding its display title, local
 * reference, cloud UUID and, for targets, the transfer rights returned by the server. One
 * constructor builds it from a cloud project list item. The other builds it from an opened project
 * plus its rights, looking up the UUID through the stored project info.
 */
using aux;
using ralveto;

namespace settings.transfer
{
    public class ProjectWrapper : IGotName
    {
        public amazon.lib.TransferSettings.Responce Rights { get; set; }
        public ProjectReference Reference { get; private set; } // LocalID + PTID identifies project
        public string Title { get; private set; }
        public string Uuid { get; private set; } //  same RemoteID (< LOADED_REPLACES[instance PTID] = this) identifies project
        /// <summary>
        /// Falls back to a fixed label when the title is null or empty. ToString returns the same
        /// text, and the picker uses it when building its labels.
        /// </summary>
        public string nameStr { get { return !string.IsNullOrEmpty(Title)? Title : "Unnamed Project"; } }
        
        public ProjectWrapper(amazon.lib.RevisionControl.ProjectItem projectListItem)
        {
            this.Title = projectListItem.Title;
            this.Uuid = projectListItem.CloudUUID;
            this.Reference = projectListItem.Reference;
        }
        
        public ProjectWrapper(Project vibProject, amazon.lib.TransferSettings.Responce rights)
        {
            this.Title = vibProject.Title;
            this.Reference = vibProject.GetProjectReference();
            amazon.lib.ClouderProjectInfo projectInfo;
            amazon.lib.RevisionControl.GetProjectInfo(Reference, out projectInfo);
            this.Uuid = projectInfo.uuid;
            this.Rights = rights;
        }

        public override string ToString()
        {
            return this.nameStr;
        }

    }
}
