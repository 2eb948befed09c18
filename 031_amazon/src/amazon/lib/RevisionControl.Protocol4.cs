// New in the build: written from its caller (009 AppShareGUIMaster.cs tryUpdate): a locked project's update,
// handed on to SyncV4.
using System;
using ralveto;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>Applies the project's updates (latest revision) under the lock the caller holds; answers the result and the project.</summary>
        public static void Sync(this Project project, bool sendStats, Action<ResultInfo, Project> answer)
        {
            SyncV4(project, project.GetProjectReference(), -1, sendStats, (Project prj, ResultInfo resInfo, bool updated) =>
            {
                if (resInfo.IsOk && prj != null)
                    prj.Prj4_CurrentIndexUpdated = prj.currentProjectRev?.number ?? 0;
                answer(resInfo, prj ?? project);
            }, null, true);
        }
    }
}
