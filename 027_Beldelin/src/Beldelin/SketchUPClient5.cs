/*
 * Connects the SketchUp add-in to the export service. OnStartUP registers the singleton, captures
 * the dispatcher, starts the service client and reports an "untitled" document. OnButtonExport
 * stores the sun and location data and the face count, then asks the service to export. The
 * service answers through OnExport, which rejects a second request while exportProgress is set,
 * decodes the arguments, creates the Export and hands control to the add-in's RunEvent.
 */
using System;
using Evvirel;
using vim;
using vim.Vimexp2;
using DorviLin;
using GaldaVia;

namespace Beldelin
{
	public class SketchUPClient5 : IProgressBarHolder, ICadExporter
	{
		/// <summary>
		/// Set in OnStartUP and shared by all callers.
		/// </summary>
		public static SketchUPClient5 Instance;
		public System.Windows.Threading.Dispatcher dispatcher { get; private set; }
		public String m_scene_name = String.Empty;
		private static AppSketchupMaster5 appMaster;
		public Evvirel.ProgressBar exportProgress { get; set; }
		private int m_max_progress;
		public skAddin5 m_addin;

		public DateTime sceneDate;
		private double Latitude;
		private double Longitude;
		private double NorthAngle;

		/// <summary>
		/// Static and replaced at each accepted export.
		/// </summary>
		public static Export m_export;

		public void OnStartUP(string version_number)
		{
			Instance = this;
			dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

			appMaster = new AppSketchupMaster5(DorviLin.AppType.Sketchup, "SketchUP " + version_number);
			SLog.Write("Evvirel SketchUp (version {0}) Addin started", version_number);
			ServiceClient.Singleton.Init(appMaster, null);
			ServiceClient.Singleton.Begin(30, false);
			OnOpen("untitled");
		}

		public void OnOpen(string path)
		{
			m_scene_name = path;
			appMaster.PostAsBroadcast(new vim.SMarkerApi
			{
				code = vim.SMarkerApi.Code.OnDocumentOpened,
				file_name = path,
				result = 0
			});
		}

		public void OnQuit()
		{
			ServiceClient.Singleton.End();
		}

		/// <summary>
		/// Answers with res -3 for a request made while an export is running or for bytes that do
		/// not deserialize, in which case the exception text is logged and returned. Answers with
		/// res 4 when model3d is false. Otherwise it does not answer here.
		/// </summary>
		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			SLog.Flush();
			if(exportProgress != null)
			{
				answer(ExportArgs.SerializeToBytes(new ExportArgs {res = -3, error_message = "Protocol conflict"}));
				return;
			}
			ExportArgs in_args = null;
			try
			{
				in_args = ExportArgs.Deserialize(data);
			}
			catch(Exception ex)
			{
				String msg = ex.ToString();
				SLog.Write(msg);
				answer(ExportArgs.SerializeToBytes(new ExportArgs {res = -3, error_message = msg}));
				return;
			}

			if(!in_args.export_params.model3d)
			{
				answer(ExportArgs.SerializeToBytes(new ExportArgs {res = 4, error_message = "Nothing selected"}));
				return;
			}

			// From here on exportProgress is not null until the export ends.
			exportProgress = new Evvirel.ProgressBar(this, answer, progress);
			// m_max_progress comes from the last OnButtonExport and is zero if no button export
			// has happened.
			m_addin.ProgressBar("Export started", m_max_progress, 0);
			// The transform stack is static, so it is emptied here to keep entries left over from
			// an earlier export out of this one.
			TransformStack.Clear();

			m_export = new Export(in_args, exportProgress);
			m_export.Init();
			m_addin.RunEvent();
		}

		// SketchUp exports the whole model and has no selection, sheets, views, linked models or
		// markers to give: the service gets an empty answer, which it takes as "none".
		public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer) => answer(null);
		public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer) => answer(null);
		public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer) => answer(null);
		public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) => answer(null);
		public void disassemble(SMarkerApi In, Action<SMarkerApi> answer) => answer(null);

		public void OnButtonProjectLink()
		{
			(ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdProjectLink();
		}

		public void OnButtonExport(skAddin5 addin, int number_faces_in_model, long shadowinfo, double _Latitude, double _Longitude, double _NorthAngle)
		{
			// shadowinfo counts seconds from the Unix epoch, so 86400 gives one day after it.
			sceneDate = new DateTime(1970, 1, 1).AddSeconds(shadowinfo);
			Latitude = _Latitude;
			Longitude = _Longitude;
			NorthAngle = _NorthAngle;
			string path = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			m_addin = addin;
			// The progress maximum is twice the face count, for example 500 faces give 1000 steps.
			m_max_progress = number_faces_in_model * 2;
			(ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdExport();
		}

		public void ExitApp(bool isOk)
		{
		}
	};
}
