/*
 * Lazily created singleton holding cloud compression and texture optimization settings from the
 * "settings" and "lm_settings" sections of the project's editor scene settings JSON. Instance
 * reloads whenever the loaded project differs from the last one seen, and ProjectManager
 * editor-settings events reload and drop pending edits. Setters skip unchanged values, a locked
 * DB, or a missing manageProjectDBSettings right; otherwise they mark IsChanged and raise
 * OnModelWasChanged. ApplyChanges writes through Save, and Revert re-reads the JSON. While
 * last-hope optimization is On, getters report Maximum compression and every texture flag as true,
 * whatever is stored.
 */
using System;

using ralveto;
using amazon.lib;
using aux;
using async;
using UnityEngine;
using static vim.Marker;
using DorviLin;
using LitJson;

namespace project.settings
{
	public sealed class ProjectOptimizationModel : IProjectOptimizationModel
	{
		/// <summary>
		/// These fields hold the stored choices; public getters may override them while last-hope
		/// optimization is On.
		/// </summary>
		private CloudCompresionTypeEnum _cloudCompresionType = CloudCompresionTypeEnum.None;
		private bool _shouldTexturesAreOptimizedForDesctop = false;
		private bool _shouldTexturesAreOptimizedForIPad = false;
		private bool _shouldTexturesArePurged = false;
		private LastHopeOptimizationEnum _lastHopeOptimization = LastHopeOptimizationEnum.None;

		// ------------------------------------------------------------------------------------

		private ProjectOptimizationModel()
		{
			// Subscribes once; Instance creates at most one object, so handlers are not added
			// twice.
			Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += dbChanged;
			Singleton<ProjectManager>.Instance.Prj4_LoadedEditorSettings += dbChanged;
		}

		// ------------------------------------------------------------------------------------

		private static ProjectOptimizationModel instance;
		private static Project last_project;

		public static ProjectOptimizationModel Instance
		{
			get 
			{
				if (instance == null)
					instance = new ProjectOptimizationModel();

				// Reference comparison: switching to another project, or to none, triggers Load.
				// Load also records last_project.
				if (last_project != LoadedProject.Instance)
				{
					last_project = LoadedProject.Instance;
					instance.Load();
				}

				return instance;
			}
		}

		// ------------------------------------------------------------------------------------

		private bool tryGetProject(out Project project)
		{
			Project prj = LoadedProject.Instance;

			// A null prj gives null, which is not equal to false, so both a missing and a disposed
			// project fail.
			if(prj?.IsDisposed == false)
			{
				project = prj;
				return true;
			}

			project = null;
			return false;
		}

		private void dbChanged()
		{
			if (!tryGetProject(out Project project)) return;

			// Pending edits are discarded: IsChanged is cleared, then values are re-read from the
			// database.
			if (project.IsOpened)
			{
				IsChanged = false;
				Load();
			}
		}

		private void EditorSceneSettingsLoaded()
		{
			if (!tryGetProject(out Project project)) return;

			LitJson.JsonData settings = project.Prj4_EditorSceneSettingsJson();
			if (settings == null)
			{
				// With no JSON the defaults are Standart compression, every texture flag false,
				// and last-hope Off.
				_cloudCompresionType = CloudCompresionTypeEnum.Standart;
				_shouldTexturesAreOptimizedForDesctop = false;
				_shouldTexturesAreOptimizedForIPad = false;
				_shouldTexturesArePurged = false;
				_lastHopeOptimization = LastHopeOptimizationEnum.Off;
				return;
			}

			// cloud optimization
			int compMethod = 1;
			LitJson.JsonData settings_setting = null;
			if (settings.TryGetValue("settings", out settings_setting))
			{
				if (!settings_setting.TryGetValue("compMethod", ref compMethod))
					compMethod = 1;
			}

			// last hope optimization
			bool light_render = false;
			int light_cloud_opt_method = 0;
			bool textures_optimization_desktop = false;
			bool textures_optimization_ipad = false;
			bool purge_textures = false;
			LitJson.JsonData light_mode_setting;
			if (settings.TryGetValue("lm_settings", out light_mode_setting))
			{
				light_mode_setting.TryGetValue("lhOpt", out light_render);
				light_mode_setting.TryGetValue("lCompMethod", ref light_cloud_opt_method);
				light_mode_setting.TryGetValue("TexOptDesktop", out textures_optimization_desktop);
				light_mode_setting.TryGetValue("TexOptIpad", out textures_optimization_ipad);
				light_mode_setting.TryGetValue("bPurgeTextures", out purge_textures);
			}

			// cloud optimization (local)
			if (compMethod == 0)
				_cloudCompresionType = CloudCompresionTypeEnum.Low;
			else
			{
				_cloudCompresionType = light_cloud_opt_method == 0 ? CloudCompresionTypeEnum.Standart : CloudCompresionTypeEnum.Maximum;
			}

			// last hope optimization (online)
			_shouldTexturesAreOptimizedForDesctop = textures_optimization_desktop;
			_shouldTexturesAreOptimizedForIPad = textures_optimization_ipad;
			_shouldTexturesArePurged = purge_textures;
			_lastHopeOptimization = light_render ? LastHopeOptimizationEnum.On : LastHopeOptimizationEnum.Off;
		}

		private void Load()
		{
			if (!tryGetProject(out Project project)) return;

			last_project = LoadedProject.Instance;
			// When LMSettingsJSON content exists, it is requested first and parsing happens in the
			// callback. The callback does nothing if another project was loaded meanwhile. Without
			// content, parsing happens at once.
			var settings = project.GetContent(ralveto.db.ContentType.LMSettingsJSON, null);
			if (settings == null)
			{
				_load(); // maybe no settings in db
				return;
			}

			amazon.lib.RevisionControl.Prj4_RequestContentByIndex(settings, 0, (resinfo, path) =>
			{
				if (last_project != LoadedProject.Instance) return;

				_load();
			}, null);
		}

		private void _load()
		{
			EditorSceneSettingsLoaded();

			// Passes false so a load refreshes listeners without marking the model as changed.
			FierOnModelWasChanged(false);
		}

		// result value = true if save should be followed with client-server sync
		private bool Save()
		{
			// Read-modify-write: existing JSON is loaded first so other keys survive, and missing
			// sections are created empty.
			if (!tryGetProject(out Project project)) return false;

			try
			{
				var settings = project.Prj4_EditorSceneSettingsJson();
				if (settings == null)
					settings = new LitJson.JsonData();

				// cloud optimization
				int compMethod = 1;
				LitJson.JsonData settings_setting;
				if (!settings.TryGetValue("settings", out settings_setting))
					settings_setting = new LitJson.JsonData();
				if (!settings_setting.TryGetValue("compMethod", ref compMethod))
					compMethod = 1;

				// last hope optimization
				bool light_render = false;
				int light_cloud_opt_method = 0;
				bool textures_optimization_desktop = false;
				bool textures_optimization_ipad = false;
				bool purge_textures = false;
				LitJson.JsonData light_mode_setting;
				if (!settings.TryGetValue("lm_settings", out light_mode_setting))
					light_mode_setting = new LitJson.JsonData();
				light_mode_setting.TryGetValue("lhOpt", out light_render);
				light_mode_setting.TryGetValue("lCompMethod", ref light_cloud_opt_method);
				light_mode_setting.TryGetValue("TexOptDesktop", out textures_optimization_desktop);
				light_mode_setting.TryGetValue("TexOptIpad", out textures_optimization_ipad);
				light_mode_setting.TryGetValue("bPurgeTextures", out purge_textures);

				// cloud optimization
				bool change_resync = false;
				// Low writes compMethod 0 and lCompMethod 0, Standart and unknown values write 1
				// and 0, and Maximum writes 1 and 1. Example: stored lCompMethod 1 with Standart
				// selected sets change_resync.
				switch (_cloudCompresionType)
				{
					case CloudCompresionTypeEnum.Low:
						{
							compMethod = 0;
							if (light_cloud_opt_method != 0) change_resync = true;
							light_cloud_opt_method = 0;
						}
						break;
					case CloudCompresionTypeEnum.Standart:
					default:
						{
							compMethod = 1;
							if (light_cloud_opt_method != 0) change_resync = true;
							light_cloud_opt_method = 0;
						}
						break;
					case CloudCompresionTypeEnum.Maximum:
						{
							compMethod = 1;
							if (light_cloud_opt_method != 1) change_resync = true;
							light_cloud_opt_method = 1;
						}
						break;
				}
				// last hope optimization
				if (textures_optimization_desktop != _shouldTexturesAreOptimizedForDesctop) change_resync = true;
				textures_optimization_desktop = _shouldTexturesAreOptimizedForDesctop;
				if (textures_optimization_ipad != _shouldTexturesAreOptimizedForIPad) change_resync = true;
				textures_optimization_ipad = _shouldTexturesAreOptimizedForIPad;
				if (purge_textures != _shouldTexturesArePurged) change_resync = true;
				purge_textures = _shouldTexturesArePurged;
				if (light_render != (_lastHopeOptimization == LastHopeOptimizationEnum.On)) change_resync = true;
				light_render = _lastHopeOptimization == LastHopeOptimizationEnum.On;

				settings_setting["compMethod"] = compMethod;
				light_mode_setting["lCompMethod"] = light_cloud_opt_method;
				light_mode_setting["TexOptDesktop"] = textures_optimization_desktop;
				light_mode_setting["TexOptIpad"] = textures_optimization_ipad;
				light_mode_setting["bPurgeTextures"] = purge_textures;
				light_mode_setting["lhOpt"] = light_render;
				settings["settings"] = settings_setting;
				settings["lm_settings"] = light_mode_setting;

				project.Prj4_UpdateEditorSceneSettingsJson(settings);

				return change_resync;
			}
			catch (Exception e)
			{
				// Any failure is logged and reported as needing no resync.
				Debug.LogException(e);
				return false;
			}
		}

		// ------------------------------------------------------------------------------------

		private bool isBusyDB
		{
			get
			{
				// Reading this has a side effect: when the host DB is locked, an error popup is
				// shown each time.
				if (ViewerMaster.Instance != null && ViewerMaster.Instance.IsLockHostDB)
				{
					MessageBoxPopup.Instance.ShowError(UserText.ErrorProjectIsLocked);
					return true;
				}
				else
					return false;
			}
		}

		public event Action OnModelWasChanged;

		// ------------------------------------------------------------------------------------

		public CloudCompresionTypeEnum CloudCompresionType
		{
			get
			{
				if (_lastHopeOptimization == LastHopeOptimizationEnum.On)
					return CloudCompresionTypeEnum.Maximum;
				else
					return _cloudCompresionType;
			}
			set
			{
				// The equality check comes before isBusyDB, so setting the same value never shows
				// the lock popup.
				if(_cloudCompresionType == value) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.manageProjectDBSettings) != true) return;

				_cloudCompresionType = value;
				FierOnModelWasChanged();
			}
		}

		public bool IsCloudCompresionGroupActive
		{
			get
			{
				Project loadedProject;
				if (!tryGetProject(out loadedProject))
					return false;

				// Active only for non-local projects while last-hope optimization is not On.
				return (LastHopeOptimization != LastHopeOptimizationEnum.On) && !loadedProject.IsLocal;
			}
		}

		public bool ShouldTexturesAreOptimizedForDesctop
		{
			get
			{
				if (_lastHopeOptimization == LastHopeOptimizationEnum.On)
					return true;
				return _shouldTexturesAreOptimizedForDesctop;
			}
			set
			{
				if (_shouldTexturesAreOptimizedForDesctop == value) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.manageProjectDBSettings) != true) return;

				_shouldTexturesAreOptimizedForDesctop = value;
				FierOnModelWasChanged();
			}
		}

		public bool ShouldTexturesAreOptimizedForIPad
		{
			get
			{
				if (_lastHopeOptimization == LastHopeOptimizationEnum.On)
					return true;
				return _shouldTexturesAreOptimizedForIPad;
			}
			set
			{
				if (_shouldTexturesAreOptimizedForIPad == value) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.manageProjectDBSettings) != true) return;

				_shouldTexturesAreOptimizedForIPad = value;
				FierOnModelWasChanged();
			}
		}

		public bool ShouldTexturesArePurged
		{
			get
			{
				if (_lastHopeOptimization == LastHopeOptimizationEnum.On)
					return true;
				return _shouldTexturesArePurged;
			}
			set
			{
				if (_shouldTexturesArePurged == value) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.manageProjectDBSettings) != true) return;

				_shouldTexturesArePurged = value;
				FierOnModelWasChanged();
			}
		}

		public bool IsTexturesGroupActive
		{
			get
			{
				return LastHopeOptimization != LastHopeOptimizationEnum.On;
			}
		}

		public LastHopeOptimizationEnum LastHopeOptimization
		{
			get
			{
				return _lastHopeOptimization;
			}
			set
			{
				if (_lastHopeOptimization == value) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.manageProjectDBSettings) != true) return;

				_lastHopeOptimization = value;
				FierOnModelWasChanged();
			}
		}

		private void FierOnModelWasChanged(bool setChanged = true)
		{
			// Loads pass false, so only user edits make IsChanged true; listeners are notified
			// either way.
			if (setChanged)
				IsChanged = true;

			if (OnModelWasChanged != null)
				OnModelWasChanged();
		}

		#region IChangeable

		public bool IsChanged
		{
			get; private set;
		}

		public vibAsyncProcess ApplyChanges()
		{
			if (!IsChanged)
				return null;

			// IsChanged is cleared and listeners are notified before the lock check, so on a
			// locked DB the edits are dropped from the changed state without being saved. Returns
			// null on every path.
			IsChanged = false;

			if (OnModelWasChanged != null)
				OnModelWasChanged();

			if (isBusyDB)
				return null;

			Save();

			return null;
		}

		public void Revert()
		{
			// Re-parses the stored JSON without raising OnModelWasChanged.
			EditorSceneSettingsLoaded();

			IsChanged = false;
		}

		#endregion IChangeable
	}
}
