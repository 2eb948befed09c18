// New in the build: the plug-in class that Tekla runs (written from its callers: TeklaPlugin's
// switchback handlers, EvvirelForm's UserAction).
using System.Collections;
using System.Collections.Generic;
using Evvirel;
using Tekla.Structures.Model;
using Tekla.Structures.Plugins;
using vim;
using vim.Switchback;

namespace ObneRen
{
    /// <summary>
    /// Tekla creates the plug-in and runs it: it shows EvvirelForm and carries out the button pressed
    /// there through the local service. The first one made starts the plug-in's service client
    /// (TeklaPlugin), which stays for the session.
    /// </summary>
    [Plugin("Evvirel")]
    [PluginUserInterface("ObneRen.EvvirelForm")]
    public class EvvirelPluginExport : PluginBase
    {
        public EvvirelPluginExport()
        {
            if (TeklaPlugin.Instance == null)
                new TeklaPlugin(this);
        }

        public override List<InputDefinition> DefineInput()
        {
            return new List<InputDefinition>();
        }

        public override bool Run(List<InputDefinition> Input)
        {
            UserAction action;
            using (var form = new EvvirelForm())
            {
                form.ShowDialog();
                action = form.m_action;
            }
            return Run(action);
        }

        /// <summary>
        /// Export and New Issue first tell the service which model is open.
        /// </summary>
        public bool Run(UserAction action)
        {
            DorviLin.SLog.Write("EvvirelPluginExport: {0}", action);
            var master = TeklaPlugin.appMaster;
            switch (action)
            {
                case UserAction.Expor:
                    TeklaPlugin.Instance.DocumentOpened(Utils.GetModelPath());
                    master.CmdExport();
                    return true;
                case UserAction.IssueTracker:
                    master.CmdActivate();
                    return true;
                case UserAction.NewIssue:
                    TeklaPlugin.Instance.DocumentOpened(Utils.GetModelPath());
                    master.CmdNewIssue(new SMarkerApi() { code = SMarkerApi.Code.OpNewMarker });
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Selects the model objects of the issue or clash: the entities' ids are the IFC form of
        /// their GUIDs (TeklaEvvirelIdGenerator).
        /// </summary>
        public void OnShowMarker(From3d_Request request, bool isClash)
        {
            var ids = new HashSet<string>();
            if (request.Selected != null)
                foreach (var entity in request.Selected)
                    if (entity.AuthoringToolId != null)
                        ids.Add(entity.AuthoringToolId);

            var objects = new ArrayList();
            var all = new Model().GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(ModelObject) });
            while (all.MoveNext())
                if (ids.Contains(IfcGuidConversion.ConvertToIfcGuid(all.Current.Identifier.GUID).value))
                    objects.Add(all.Current);

            DorviLin.SLog.Write("OnShowMarker: {0} of {1} objects found, clash: {2}", objects.Count, ids.Count, isClash);
            new Tekla.Structures.Model.UI.ModelObjectSelector().Select(objects);
        }

        /// <summary>
        /// Opens the drawing of the issue's sheet (sheets are known by their drawing mark).
        /// </summary>
        public void OnIssue2DShow(From2d_Request request)
        {
            var handler = new Tekla.Structures.Drawing.DrawingHandler();
            var drawing = Sheets.GetSheetByGUID(request.Sheet?.guid, handler);
            if (drawing != null)
                handler.SetActiveDrawing(drawing, true);
        }
    }
}
