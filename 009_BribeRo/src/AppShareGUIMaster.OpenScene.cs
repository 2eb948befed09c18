// New in the build: what the link wizard's "open the switchback scene" (AppShareGUIMaster.ExportLink.cs)
// and the Navisworks case of AppShareGUIMaster.CadLinksAndClashes.cs call.
using System;
using System.Collections.Generic;
using System.IO;
using DorviLin;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        /// <summary>The folder of the program's resources (beside BribeRo.exe).</summary>
        internal static string resourcePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
        }

        /// <summary>
        /// Opens the switchback scene in the CAD: the link is written as a scene file into the
        /// project folder and the service launches the CAD (its registry Location) on that file.
        /// Answers an empty string when the launch was asked for, else the error.
        /// </summary>
        internal string launchOpenSceneProject(string projectFolder, AppType appType, vim.SwitchbackLink link, string resources, out string sceneFileName)
        {
            sceneFileName = Path.Combine(projectFolder, "switchback_" + appType + ".bin");
            string cadId = HostAppId(appType).ToString();
            string location = ralveto.Utils.RegGetCadLocation(cadId);
            if (string.IsNullOrEmpty(location))
                return "Location " + cadId + " not found";
            try
            {
                Directory.CreateDirectory(projectFolder);
                File.WriteAllBytes(sceneFileName, vim.SwitchbackLink.SerializeToBytes(link));
            }
            catch (Exception e)
            {
                SLog.Write("launchOpenSceneProject: {0}", e.Message);
                return e.Message;
            }
            if (appShare == null)
                return "no service";
            SLog.Write("launchOpenSceneProject: {0} {1} ({2})", location, sceneFileName, resources);
            var args = new MsgArg { asStrings = new MsgStrings { list = new List<string> { location, "\"" + sceneFileName + "\"" } } };
            rpc.request(appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(args), (res, data) =>
            {
                SLog.Write("launchOpenSceneProject: cad {0}", res == RPC.Result.OK ? MsgArgInt.Deserialize(data).val : -1);
            });
            return string.Empty;
        }
    }
}

namespace DorviLin
{
    /// <summary>
    /// Stand-in: Navisworks' list of recently exported files (the host's own data, not rebuilt).
    /// Here there is no Navisworks, so no history is read and the caller keeps the path empty.
    /// </summary>
    public class XLatestHistory
    {
        public string id;
        public string full_filename;

        public static List<XLatestHistory> readAndLoad(out string error)
        {
            error = "no Navisworks history on this machine";
            return null;
        }
    }
}
