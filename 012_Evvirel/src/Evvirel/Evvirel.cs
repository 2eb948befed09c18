/*
 * Rhino command EvvirelExport5, which opens the BeldelinPanelHost panel next to the Layers panel
 * and reports success; the export itself is started from that panel.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using RhinoEvvirelExport5;
using static ralveto.Utils;
using vim;
using vimexp;

namespace Evvirel
{
	[System.Runtime.InteropServices.Guid("6c2f3cc1-50da-4678-b5b4-051d87a95f60")]
	public class EvvirelCommand : Command
	{
		public override string EnglishName => "EvvirelExport5";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			Rhino.UI.Panels.OpenPanelAsSibling(typeof(BeldelinPanelHost).GUID, PanelIds.Layers);
			return Result.Success;
		}
	}



}
