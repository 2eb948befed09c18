/*
 * Declares the two issue-tracker entry points that the host calls through the bridge's COM
 * interface; both take the marker-view and project-location callbacks, which the implementations
 * store in shared static fields before doing anything else.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using vil = vim.Layout;
using vim.Switchback;
using Evvirel;
using Evvirel.LIILS;
using Evvirel.LIILS.ARCHICAD;
using Evvirel.LocResources;
using DorviLin;
using amazon;
using amazon.lib;

using PlatformLib;
using vib = vim.Browser;

using vim;
using LitJson;

namespace Evvirel
{
    #region IApiEvvirel

    public partial interface IBridgeVIM5
    {
        [ComVisible(true)]
        void OnButtonNewIssue(string jstring, ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback);
        void BR_IssueTrackerStart(ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback);
    }
    #endregion
}
