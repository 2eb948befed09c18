using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviLin;
using ralveto;
using vim;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Evvirel
{
    /// <summary>A night export that arrived before AutoCAD finished loading; it runs on the first Idle.</summary>
    struct NigtExportArg
    {
        public AppCommon from;
        public byte[] data;
        public Action<byte[]> answer;
        public ProgressAsyncInterface progress;
    }

    public partial class AutocadToBeldelin
    {
        /// <summary>AutoCAD exports what the current view shows: one view.</summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");
            var listOfViews = new ExportNightViewsAndWorksets();
            if (Application.DocumentManager.MdiActiveDocument != null)
                listOfViews.views = new List<ExportWorkset> { new ExportWorkset { name = "Current View" } };
            answer(ExportNightViewsAndWorksets.SerializeToBytes(listOfViews));
        }

        /// <summary>Whether the active drawing has a pick-first selection.</summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnIsSelected");
            bool selected = false;
            try
            {
                selected = Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Value?.GetObjectIds().Length > 0;
            }
            catch (Exception)
            {
            }
            answer(MsgArg.SerializeToBytes(new MsgArg() { asBool = new MsgArgBool() { val = selected } }));
        }

        /// <summary>
        /// A sheet that names an open drawing (IdentifyWith_OpenedSheet's guid is the drawing's file name):
        /// that drawing is made the active one.
        /// </summary>
        private bool OpenLayoutFromOpenedDocument(string g_for_open)
        {
            foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Application.DocumentManager)
            {
                if (Path.GetFileNameWithoutExtension(doc.Name) == g_for_open)
                {
                    Application.DocumentManager.MdiActiveDocument = doc;
                    return true;
                }
            }
            return false;
        }
    }
}
