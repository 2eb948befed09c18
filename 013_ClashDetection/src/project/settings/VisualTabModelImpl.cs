/*
 * Holds the visual-tab editor settings of the currently loaded project: watermark file, shadow and
 * double-sided material overrides, point cloud size, level, grids, zones and 2D sorting rules. A
 * lazily created singleton reloads them from the project's editor scene settings JSON when the
 * project manager reports a settings change, and on any Instance access after the loaded project
 * has changed. When that content is not local, it is downloaded first and parsed in the callback.
 * Setters check the DB lock and operation permission, recompute IsChanged and raise
 * OnModelWasChanged. ApplyChanges writes every value back into the JSON's "settings" and
 * "lm_settings" objects, and Revert reloads to discard edits.
 */
using System;
using System.IO;
using UnityEngine;
using amazon.lib;
using ralveto;
using ralveto.db;
using vim;
using aux;
using DorviLin;
using @async;
using LitJson;

namespace project.settings
{
	using Project = ralveto.Project;
	using PermanentInstanceCadPartId = Project.PermanentInstanceCadPartId;
	using EntityIdNamed = Project.Props5.EntityIdNamed;
	using EntityID = Project.Props5.EntityID;
	using SZonesModel = vim.SZonesModel;
	using JsonData = LitJson.JsonData;
	using SearchSetRef = ralveto.Project.Props5.Search.SetRef;
	using OP = vim.Marker.OP;

	using _GridModels = vim.SGridModels;
	using _SLevelModel = vim.SLevelModel;
	using _sPermanentLinkIdNamed = Evvirel.Clashes.SPermanentLinkIdNamed;


	public sealed class VisualTabModelImpl : IVisualTabModel
	{
		#region singleton
		/// <summary>
		/// Together with last_project this is shared by all callers; last_project is the project
		/// the fields were last loaded for and is compared by reference to detect a project switch.
		/// </summary>
		private static VisualTabModelImpl instance;
		private static Project last_project;
		/// <summary>
		/// Fields ending in 0 are snapshots taken after loading; SomethingChanges compares each
		/// live field with its snapshot to decide whether there are unapplied edits.
		/// </summary>
		private string _waterMarkPath;
		private string _waterMarkPath0;
		/// <summary>
		/// True while a watermark download is outstanding; WatermarkFilePath ignores writes during
		/// that time.
		/// </summary>
		private bool requestWatermark = false;
		private bool _areShadowsForciblyDisabled;
		private bool _areShadowsForciblyDisabled0;
		private bool _areDoubleSidedMaterialsForsiblyEnabled;
		private bool _areDoubleSidedMaterialsForsiblyEnabled0;
		private LevelModel _level;
		/// <summary>
		/// Level, grids, zones and sorting rules have no snapshot: their setters raise these flags,
		/// and loading or applying clears them, so assigning an equal value still counts as a
		/// change.
		/// </summary>
		private bool _levelChanged;
		private GridModels _grids;
		private bool _gridsChanged;
		private ZonesModel _zones;
		private bool _zonesChanged;
		private vim.SSorting2dRules _Sorting2dRules;
		private bool _Sorting2dRulesChanged;

		/// <summary>
		/// Succeeds only for a non-null, undisposed project; a null project makes the comparison
		/// null == false, which is false.
		/// </summary>
		bool tryGetProject(out Project project)
		{
			var prj = LoadedProject.Instance;
			if (prj?.IsDisposed == false)
			{
				project = prj;
				return true;
			}
			project = null;
			return false;
		}

		/// <summary>
		/// Resets to the no-project state; the point size becomes the minimum, not the default used
		/// when the stored key is missing.
		/// </summary>
		void clean()
		{
			_waterMarkPath = _waterMarkPath0 = null;
			_areShadowsForciblyDisabled = _areShadowsForciblyDisabled0 = false;
			_areDoubleSidedMaterialsForsiblyEnabled = _areDoubleSidedMaterialsForsiblyEnabled0 = false;
			_cloudPointSize0 = _cloudPointSize = minCloudPointSize;
			_level = default;
			_grids = default;
			_zones = default;
			_Sorting2dRules = default;
			_levelChanged = false;
			_gridsChanged = false;
			_zonesChanged = false;
			_Sorting2dRulesChanged = false;
		}

		/// <summary>
		/// last_project is recorded before the content check so that Instance does not reload again
		/// for the same project. Local content is parsed at once; otherwise the fields keep their
		/// old values until the download callback parses them. That callback always raises the
		/// event, whatever fire is, and does nothing if the path is empty or the project changed
		/// meanwhile.
		/// </summary>
		void Load(bool fire = false)
		{
			if (!tryGetProject(out var project))
			{
				clean();
				return;
			}

			last_project = LoadedProject.Instance;
			var content = project.GetContent(ContentType.EditorSettings);
			if (content == null)
			{
				clean();
				if (fire)
				{
					FierOnModelWasChanged();
				}
				return;
			}

			if (content.IsLocalExistByIndex(0))
			{
				EditorSceneSettingsLoaded();
				if (fire)
				{
					FierOnModelWasChanged();
				}
			}
			else
			{
				amazon.lib.RevisionControl.Prj4_RequestContentByIndex(content, 0, (resinfo, path) =>
				{
					if (!string.IsNullOrEmpty(path) && last_project == LoadedProject.Instance)
					{
						EditorSceneSettingsLoaded();
						FierOnModelWasChanged();
					}
				});
			}
		}

		/// <summary>
		/// Unapplied edits are dropped: the dirty flags are cleared before reloading, so an
		/// external settings change overrides local edits.
		/// </summary>
		void dbChanged()
		{
			if (!tryGetProject(out Project project)) return;
			if (project.IsOpened)
			{
				IsChanged = false;
				IsChangedBakingRequired = false;
				Load(fire: true);
			}
		}

		/// <summary>
		/// Both the changed and the loaded settings events route to dbChanged.
		/// </summary>
		VisualTabModelImpl()
		{
			Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += dbChanged;
			Singleton<ProjectManager>.Instance.Prj4_LoadedEditorSettings += dbChanged;
		}
		/// <summary>
		/// Every access, not only the first, reloads silently if the loaded project differs from
		/// the one last loaded.
		/// </summary>
		public static VisualTabModelImpl Instance {
			get {
				if (instance == null)
				{
					instance = new VisualTabModelImpl();
				}
				instance.tryReloadProjectData();
				return instance;
			}
		}
		void tryReloadProjectData()
		{
			if (last_project != LoadedProject.Instance)
			{
				Load(fire: false);
			}
		}
		public void ReloadProjectData()
		{
			Load(fire: true);
		}
		#endregion

		#region settings
		/// <summary>
		/// Each evaluation while the host DB is locked shows an error popup and returns true, and
		/// the caller then abandons the edit.
		/// </summary>
		static bool isBusyDB {
			get {
				if (ViewerMaster.Instance?.IsLockHostDB == true)
				{
					MessageBoxPopup.Instance.ShowError(UserText.ErrorProjectIsLocked);
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Paths are compared without regard to case, so two nulls are equal; otherwise both must
		/// be set and their file hashes are compared, so choosing a byte-identical copy is no
		/// change. Any hashing exception counts as different.
		/// </summary>
		bool WaterMarkFilesEquals()
		{
			if (string.Compare(_waterMarkPath, _waterMarkPath0, true) == 0) return true;
			if (string.IsNullOrEmpty(_waterMarkPath0) || string.IsNullOrEmpty(_waterMarkPath)) return false;

			try
			{
				 ulong hash0 = vim.Hash.file(_waterMarkPath0);
				 ulong hash = vim.Hash.file(_waterMarkPath);
				return hash0 == hash;
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Only a watermark change needs baking; SomethingChanges adds every other field and flag
		/// to it.
		/// </summary>
		bool SomethingBakingChanges => !WaterMarkFilesEquals();
		bool SomethingChanges => SomethingBakingChanges || 
			_areShadowsForciblyDisabled != _areShadowsForciblyDisabled0 || _areDoubleSidedMaterialsForsiblyEnabled != _areDoubleSidedMaterialsForsiblyEnabled0 || _cloudPointSize0 != _cloudPointSize ||
			_levelChanged || _gridsChanged || _zonesChanged || _Sorting2dRulesChanged;

		/// <summary>
		/// A path whose file is not present locally starts a download and yields null for now; the
		/// completion raises OnModelWasChanged so readers can ask again.
		/// </summary>
		public string WatermarkFilePath {
			get {
				if (string.IsNullOrEmpty(_waterMarkPath)) return null;
				if (File.Exists(_waterMarkPath))
				{
					return _waterMarkPath;
				}
				else
				{
					RequestWatermarkContent();
					return null;
				}
			}
			set {
				// Case-insensitive, so changing only the case of the path is ignored.
				if (string.Compare(_waterMarkPath, value, true) == 0)
				{
					return;
				}
				if (requestWatermark)
				{
					return;
				}
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.VISUAL_TAB, true) != true) return; 
				_waterMarkPath = value;
				IsChanged = SomethingChanges;
				IsChangedBakingRequired = SomethingBakingChanges;
				FierOnModelWasChanged();
			}
		}

		/// <summary>
		/// The captured project is checked against the current one when the answer arrives, so a
		/// reply for an earlier project is logged and not applied. A successful reply with an empty
		/// path clears the watermark.
		/// </summary>
		void RequestWatermarkContent()
		{
			if (!tryGetProject(out Project project)) return;
			var content = project.GetContent(ContentType.e_watermark);
			if (content == null) return;
			var complete = new System.Action<ResultInfo, string>((resinfo, path) =>
			{
				requestWatermark = false;
				if (resinfo.IsOk)
				{
					if (project == LoadedProject.Instance)
					{
						if (string.IsNullOrEmpty(path))
						{
							_waterMarkPath = null;
						}
						else
						{
							_waterMarkPath = path;
						}
						FierOnModelWasChanged();
					}
					else
					{
						Debug.LogError($"got answer for project {LoadedProject.Instance?.Title}, requsted for {project?.Title}:\n{resinfo}");
					}
				}
				else
				{
					Debug.LogError($"request watermak failed: {resinfo}");
				}
			});
			// The flag is set before the request, so a completion that runs synchronously still
			// clears it afterwards; any reply, successful or not, clears it.
			requestWatermark = true;
			amazon.lib.RevisionControl.Prj4_RequestContentByIndex(content, 0, complete);
		}

		public bool AreShadowsForciblyDisabled {
			get {
				return _areShadowsForciblyDisabled;
			}
			set {
				if (_areShadowsForciblyDisabled == value) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.VISUAL_TAB, true) != true) return;
				_areShadowsForciblyDisabled = value;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}

		public bool AreDoubleSidedMaterialsForsiblyEnabled {
			get {
				return _areDoubleSidedMaterialsForsiblyEnabled;
			}
			set {
				if (_areDoubleSidedMaterialsForsiblyEnabled == value) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.VISUAL_TAB, true) != true) return;
				_areDoubleSidedMaterialsForsiblyEnabled = value;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}

		public LevelModel Level {
			get {
				return _level;
			}
			// Delegates to SilentLevel and adds the event; the permission check runs in both.
			set {
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.GRIDS_AND_LEVELS, true) != true) return;
				SilentLevel = value;
				FierOnModelWasChanged();
			}
		}

		/// <summary>
		/// Write-only variant that skips the event, letting a caller make several changes and
		/// notify once.
		/// </summary>
		public LevelModel SilentLevel {
			set {
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.GRIDS_AND_LEVELS, true) != true) return;
				_level = value;
				_levelChanged = true;
				IsChanged = SomethingChanges;
			}
		}

		public GridModels Grids {
			get {
				return _grids;
			}
			set {
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.GRIDS_AND_LEVELS, true) != true) return;
				SilentGrids = value;
				FierOnModelWasChanged();
			}
		}

		public GridModels SilentGrids {
			set {
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.GRIDS_AND_LEVELS, true) != true) return;
				_grids = value;
				_gridsChanged = true;
				IsChanged = SomethingChanges;
			}
		}

		/// <summary>
		/// Same pattern as Level and Grids but with no silent variant.
		/// </summary>
		public ZonesModel Zones {
			get {
				return _zones;
			}
			set {
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.GRIDS_AND_LEVELS, true) != true) return;
				_zones = value;
				_zonesChanged = true;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}

		public vim.SSorting2dRules Sorting2dRules {
			get {
				return _Sorting2dRules;
			}
			set {
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.SORTING_2D, true) != true) return;
				_Sorting2dRules = value;
				_Sorting2dRulesChanged = true;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}

		/// <summary>
		/// Setters clamp to this range; the default is used only when stored settings lack the size
		/// key.
		/// </summary>
		public const float minCloudPointSize = .01f;
		public const float maxCloudPointSize = 2f;
		const float defaultCloudPointSize = .1f;

		float _cloudPointSize;
		float _cloudPointSize0;

		public float CloudPointSize {
			get {
				return _cloudPointSize;
			}
			// For example, 5 is clamped to 2, and a value approximately equal to the current one
			// is a no-op. The size is pushed to the live settings immediately, before
			// ApplyChanges; reloading writes the loaded size back.
			set {
				value = Mathf.Clamp(value, minCloudPointSize, maxCloudPointSize);
				if (Mathf.Approximately(_cloudPointSize, value)) return;
				if (isBusyDB) return;
				if (LoadedProject.Instance?.IsEnable(OP.VISUAL_TAB, true) != true) return;
				_cloudPointSize = value;
				SettingsService.Instance.CurrentSettings.PointCloudSize = _cloudPointSize;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}

        void FierOnModelWasChanged()
		{
			OnModelWasChanged?.Invoke();
		}


		public event Action OnModelWasChanged;

		bool _isChanged;
		public bool IsChanged
		{
			get
			{
				return _isChanged;
			}
			private set
			{
				if (_isChanged == value) return;
				_isChanged = value;
			}
		}
		bool IsChangedBakingRequired { get; set; }

		/// <summary>
		/// Returns null when nothing changed, the DB is locked, there is no project, or an
		/// exception occurs. Existing JSON keys not written here are kept. The save is the
		/// synchronous update call, so the returned process is already finished.
		/// </summary>
		public IAsyncProcess ApplyChanges()
		{
			if (!IsChanged || isBusyDB || !tryGetProject(out Project project)) return null;
			try
			{
				var json = project.Prj4_EditorSceneSettingsJson();
				if (json == null)
				{
					json = new JsonData();
				}

				if (!json.TryGetValue("settings", out JsonData mixedSettings))
				{
					mixedSettings = new JsonData();
				}
				mixedSettings["watermarkEnabled"] = !string.IsNullOrEmpty(_waterMarkPath);
				mixedSettings["watermarkPath"] = _waterMarkPath;
				// With an empty level id, no "level" key is written, and any value already present
				// in the JSON stays.
				if (!_level.LinkIdNamed.EntityId.Equals(EntityID.Empty))
				{
					// Entities are persisted by the sceneBindUniqueId found through SceneProps;
					// when SceneProps.Instance is null, the default id is stored.
					var id = default(PermanentInstanceCadPartId);
					SceneProps.Instance?.Find(_level.LinkIdNamed.EntityId, out id);
					var levelModel = new _SLevelModel
					{
						IsUseLevelAbovePoint = _level.IsUseLevelAbovePoint,
						linkIdNamed = new _sPermanentLinkIdNamed
						{
							Name = _level.LinkIdNamed.Name,
							sceneBindUniqueId = id.sceneBindUniqueId,
						}
					};
					mixedSettings["level"] = Convert.ToBase64String(_SLevelModel.SerializeToBytes(levelModel));
				}

				// Grids are always written, with an empty list when there are no ids.
				var sGrids = new _GridModels
				{
					IsStoreGridIntersectionsInProximity = _grids.IsStoreGridIntersectionsInProximity,
					ProximityOfGridIntersections = _grids.ProximityOfGridIntersections,
					linkIdNameds = new System.Collections.Generic.List<_sPermanentLinkIdNamed>(),
				};
				if (_grids.LinkIdNameds != null)
				{
					foreach (var namedId in _grids.LinkIdNameds)
					{
						var id = default(PermanentInstanceCadPartId);
						SceneProps.Instance?.Find(namedId.EntityId, out id);
						sGrids.linkIdNameds.Add(
							new _sPermanentLinkIdNamed
							{
								sceneBindUniqueId = id.sceneBindUniqueId,
								Name = namedId.Name,
							}
						);
					}
				}
				mixedSettings["grids"] = Convert.ToBase64String(_GridModels.SerializeToBytes(sGrids));

				// Zones are always written; without a search set reference an empty model is
				// stored.
				var sZones = new SZonesModel();
				if (_zones.SearchSetRef != null) {
					sZones.SearchSetRef = _zones.SearchSetRef.create();
				}
				mixedSettings["zones"] = Convert.ToBase64String(SZonesModel.SerializeToBytes(sZones));
				mixedSettings["sorting2dRules"] = Convert.ToBase64String(vim.SSorting2dRules.SerializeToBytes(_Sorting2dRules));
				json["settings"] = mixedSettings;

				if (!json.TryGetValue("lm_settings", out JsonData settings))
				{
					settings = new JsonData();
				}
				settings["areShadowsForciblyDisabled"] = _areShadowsForciblyDisabled;
				settings["areDoubleSidedMaterialsForsiblyEnabled"] = _areDoubleSidedMaterialsForsiblyEnabled;
				// The key's first letter is not the Latin C. The reader in
				// EditorSceneSettingsLoaded uses the same spelling, so both must change together.
				settings["СloudPointSize"] = (double)_cloudPointSize;
				json["lm_settings"] = settings;

				_levelChanged = false;
				_gridsChanged = false;
				_zonesChanged = false;
				_Sorting2dRulesChanged = false;

				_ = IsChangedBakingRequired;

				IsChanged = false;
				IsChangedBakingRequired = false;
				project.Prj4_UpdateEditorSceneSettingsJson(json);

                var asyncProcess = new vibAsyncProcess();
                asyncProcess.Finish(ResultInfo.Ok);
				return asyncProcess;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return null;
			}
		}

		/// <summary>
		/// Parses the stored JSON into the live fields, then takes the snapshots that later edits
		/// are compared with.
		/// </summary>
		void EditorSceneSettingsLoaded()
		{
			// Maps a stored link back to a scene entity; it falls back to EntityID(-1, -1, 0) with
			// the stored name when the entity is not found or its head is not visible.
			EntityIdNamed convert(_sPermanentLinkIdNamed s)
			{
				var id = new PermanentInstanceCadPartId()
				{
					sceneBindUniqueId = s.sceneBindUniqueId
				};
				var entityId = new EntityID(-1, -1, 0);
				if (SceneProps.Instance != null && SceneProps.Instance.Find(id, out EntityID foundEntityId))
				{
					if (SceneProps.Instance.IsHeadVisible(foundEntityId))
					{
						entityId = foundEntityId;
					}
				}
				return new EntityIdNamed(entityId, s.Name);
			}

			if (!tryGetProject(out Project project))
			{
				clean();
				return;
			}

			var json = project.Prj4_EditorSceneSettingsJson();
			if (json == null)
			{
				clean();
				return;
			}

			{
				// Clears the section values so keys missing from the JSON give defaults rather
				// than earlier values; the shadow, double-sided and point size fields are not
				// cleared and keep their values when lm_settings is absent.
				_waterMarkPath = null;
				_level = default;
				_grids = default;
				_zones = default;
				_Sorting2dRules = default;
			}

			if (json.TryGetValue("settings", out JsonData settings))
			{
				bool wasWatermark = false;
				// The path is read only when watermarkEnabled is stored as true.
				if (settings.TryGetValue("watermarkEnabled", out wasWatermark) && wasWatermark)
				{
					settings.TryGetValue("watermarkPath", out _waterMarkPath);
				}
				string base64String = null;
				if (settings.TryGetValue("level", out base64String) && !string.IsNullOrEmpty(base64String))
				{
					try
					{
						var sModel = _SLevelModel.Deserialize(Convert.FromBase64String(base64String));
						_level.LinkIdNamed = convert(sModel.linkIdNamed);
						_level.IsUseLevelAbovePoint = sModel.IsUseLevelAbovePoint;
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
					}
				}
				else if (settings.TryGetValue("appliedGridAndLayersSceneId", out JsonData jData))
				{
					var id = default(PermanentInstanceCadPartId);
					jData.TryGetValue("sceneBindUniqueId", ref id.sceneBindUniqueId);
					var entityId = new EntityID(-1, -1, 0);
					if (SceneProps.Instance != null && SceneProps.Instance.Find(id, out EntityID foundEntityId))
					{
						if (SceneProps.Instance.IsHeadVisible(foundEntityId))
						{
							entityId = foundEntityId;
						}
					}
					_level.LinkIdNamed = new EntityIdNamed(entityId, SceneProps.Instance?.GetEvvirelName(entityId));
				}
				base64String = null;
				// A present but empty "grids" value reads nothing and does not try the gridIds
				// fallback. On a decode exception, fields already assigned stay.
				if (settings.TryGetValue("grids", out base64String))
				{
					if (!string.IsNullOrEmpty(base64String))
					try
					{
						var sGridData = _GridModels.Deserialize(Convert.FromBase64String(base64String));
						_grids.IsStoreGridIntersectionsInProximity = sGridData.IsStoreGridIntersectionsInProximity;
						_grids.ProximityOfGridIntersections = sGridData.ProximityOfGridIntersections;
						if (sGridData.linkIdNameds != null)
						{
							_grids.LinkIdNameds = new System.Collections.Generic.List<EntityIdNamed>();
							foreach (var s in sGridData.linkIdNameds)
							{
								_grids.LinkIdNameds.Add(convert(s));
							}
						}
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
					}
				}
				else if (settings.TryGetValue("gridIds", out JsonData jData))
				{
					_grids.IsStoreGridIntersectionsInProximity = false;
					_grids.ProximityOfGridIntersections = 1f;
					if (jData != null && jData.Count > 0)
					{
						_grids.LinkIdNameds = new System.Collections.Generic.List<EntityIdNamed>(jData.Count);
						foreach (JsonData item in jData)
						{
							var id = int.Parse(item["id"].ToString());
							var name = item["name"].ToString();
							_grids.LinkIdNameds.Add(new EntityIdNamed(new EntityID(0, id, 0), name));
						}
					}
				}
				base64String = null;
				if (settings.TryGetValue("zones", out base64String) && !string.IsNullOrEmpty(base64String))
				{
					try
					{
						var sZone = SZonesModel.Deserialize(Convert.FromBase64String(base64String));
						if (sZone.SearchSetRef != null) {
							_zones.SearchSetRef = new SearchSetRef(sZone.SearchSetRef);
						}
					} catch (Exception e) {
						Log.Write(e.ToString());
					}
				}
				base64String = null;
				if (settings.TryGetValue("sorting2dRules", out base64String) && !string.IsNullOrEmpty(base64String))
				{
					try
					{
						var sorting2dRules = vim.SSorting2dRules.Deserialize(Convert.FromBase64String(base64String));
						_Sorting2dRules = sorting2dRules;
					} catch (Exception e) {
						Log.Write(e.ToString());
					}
				}
			}
			if (json.TryGetValue("lm_settings", out JsonData lm_settings))
			{
				lm_settings.TryGetValue("areShadowsForciblyDisabled", out _areShadowsForciblyDisabled);
				lm_settings.TryGetValue("areDoubleSidedMaterialsForsiblyEnabled", out _areDoubleSidedMaterialsForsiblyEnabled);
				// A missing key gives the default 0.1, not the minimum.
				if (!lm_settings.TryGetValue("СloudPointSize", ref _cloudPointSize))
				{
					_cloudPointSize = defaultCloudPointSize;
				}
			}

			// Snapshots are taken after parsing, so the freshly loaded state compares equal to
			// itself.
			_waterMarkPath0 = _waterMarkPath;
			_areShadowsForciblyDisabled0 = _areShadowsForciblyDisabled;
			_areDoubleSidedMaterialsForsiblyEnabled0 = _areDoubleSidedMaterialsForsiblyEnabled;
			_cloudPointSize0 = _cloudPointSize;

			_levelChanged = false;
			_gridsChanged = false;
			_zonesChanged = false;
			_Sorting2dRulesChanged = false;
			// Pushes the loaded size to the live settings, undoing any unapplied CloudPointSize
			// edit.
			SettingsService.Instance.CurrentSettings.PointCloudSize = _cloudPointSize0;
		}

		/// <summary>
		/// Loads without an event and then raises one; if the content must be downloaded, the
		/// callback raises another when it arrives.
		/// </summary>
		public void Revert()
		{
			Load(fire: false);
			IsChanged = false;
			FierOnModelWasChanged();
		}

		#endregion
	}
}
