/*
 * Fills a views combo box for export options and picks the entry to select. The view list is
 * sorted before display. The method also defines the argument bundle and the callback type used
 * when showing options.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DorviLin;
using vim;
using BribeRo;
using ralveto;

namespace BribeRo.Tabs
{
    public static class OptionsTabs
    {
	    internal static void SetupViewsComboBox(ref ExportNightViewsAndWorksets fakeViews, ExportNightViewsAndWorksets exportViewsAndWorksets, ExportNightViewsAndWorksets newExportViews, ExportParams exportParams, string defaultView, ComboBox comboBox)
	    {
		    comboBox.Items.Clear();

		    // With no view list but a named view in the parameters, a one-entry list is made so
		    // that view can still be shown. It is handed back through `fakeViews`.
		    if (newExportViews == null && !string.IsNullOrEmpty(exportParams.view))
		    {
			    // create fake view

			    newExportViews = new ExportNightViewsAndWorksets
			    {
				    views = new List<ExportWorkset>
				    {
					    new ExportWorkset
					    {
						    name = exportParams.view,
						    uuid = exportParams.view_uuid
					    }
				    }
			    };
			    fakeViews = newExportViews; // save fake views
		    }

		    if (newExportViews?.views != null)
		    {
			    // Sorting happens in place, so the caller's list is reordered too.
			    newExportViews.views.Sort(MarkersWindow.viewsCompare);

			    int ix = 0;
			    var setCurrentIx = -1;
			    // The view to select is chosen from three sources in turn: the parameters' view,
			    // then the list's current view, then `defaultView`.
			    var currentView1 = exportParams.view;
			    if (string.IsNullOrEmpty(currentView1))
			    {
				    if (newExportViews != null && newExportViews.current_view != null)
					    currentView1 = newExportViews.current_view.name;
			    }

			    if (string.IsNullOrEmpty(currentView1))
			    {
				    currentView1 = defaultView;
			    }

			    foreach (var v in newExportViews.views)
			    {
				    comboBox.Items.Add(v.name);

				    // Names are matched case-insensitively. The loop does not stop at a match, so
				    // the last matching entry wins.
				    if (string.Compare(v.name, currentView1, true) == 0)
				    {
					    setCurrentIx = ix;
				    }

				    ix++;
			    }

			    // An empty view list leaves the combo box with no selection.
			    if (setCurrentIx >= 0)
			    {
				    comboBox.SelectedIndex = setCurrentIx;
			    }
			    else
			    {
				    // no match, select the first view
				    if (newExportViews.views.Count > 0)
				    {
					    comboBox.SelectedIndex = 0;
				    }
			    }
		    }
	    }

	    internal class ShowArgs
	    {
		    public AppCadMirrorClient AppCad;
		    public string ExportTo;
		    public ExportParams ExportParams;
		    public ExportNightViewsAndWorksets ExportViews;
		    public bool Enable3d;
		    public bool Enable2d;
		    public bool EnableView;
		    public int PointCloudType;
		    /// <summary>
		    /// A negative `PointCloudType` means no point-cloud import.
		    /// </summary>
		    public bool IsPointCloudImport => PointCloudType >= 0;
		    public Vector3d? farSceneOffset;
	    }

	    internal delegate void AnswerDelegate(bool? ok, ExportParams exportParams, bool relink);
	}
}
