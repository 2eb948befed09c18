/*
 * Keeps the property rows shown in every registered properties panel (facade) in step with the
 * scene selection and the user's unit settings. Facades register through ApplyFacade, which stores
 * them by location, subscribes to their buttons and tick, and pushes the current rows at once. The
 * current mode object loads attributes and reports back through the Context struct into
 * RefreshPropertiesList, which rebuilds the PropertyData list and sends it to every facade. Unit
 * and precision changes only reformat existing rows, while alias changes and refresh requests ask
 * the current mode to reload. Tick forwards to the mode at most once per frame, and only while a
 * facade is active.
 */
using aux;
using settings;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using UnitsEnum = settings.UnitsEnum;

namespace PropsHelper
{
    public class PropertiesController
    {
        public static PropertiesController Instance => LSingleton<PropertiesController>.Instance;
        /// <summary>
        /// Rebuilt by each RefreshPropertiesList and handed to every facade; unit changes reformat
        /// these rows in place.
        /// </summary>
        private List<PropertyData> properties = new List<PropertyData>();
        private List<PropertiesFacade> facades = new List<PropertiesFacade>();
        /// <summary>
        /// CountSelected cached at the last refresh and passed to facades together with the rows.
        /// </summary>
        private int selectedCount = 0;
        /// <summary>
        /// Set while ChangeCurrentMode closes the old mode and builds the new one, so a nested mode
        /// change can be reported.
        /// </summary>
        private bool IsChangingState = false;
        /// <summary>
        /// Time.frameCount of the last Tick that reached the mode; facades may all raise OnTick in
        /// one frame.
        /// </summary>
        private int lastOnTickCalled = 0;
        /// <summary>
        /// Stays null until EnterToDefaultMode or EnterToLastInteractedMode runs.
        /// </summary>
        private IPropMode currentMode;
        private string lastInteractedName;
        /// <summary>
        /// Given to each mode object so it can push loaded attributes back; each method picks the
        /// DrawPropertiesMode the facades receive.
        /// </summary>
        public struct Context
        {
            public PropertiesController controller;
            public void SetIsNoItemsSelectedEnabled()
            {
                controller.RefreshPropertiesList(new List<AttribValue>(), DrawPropertiesMode.None);
            }
            public void ShowEntity(SceneBuilder.TreeModelResultAllProps prop)
            {
                controller.RefreshPropertiesList(prop.Props, DrawPropertiesMode.Single);
            }
            public void ShowLastInteractedEntity(SceneBuilder.TreeModelResultAllProps prop)
            {
                controller.RefreshPropertiesList(prop.Props, DrawPropertiesMode.LastInteracted);
            }
            public void ShowMultyEntities()
            {
                // Passing null leaves the row list empty, so facades get MultiSelection mode with
                // no rows.
                controller.RefreshPropertiesList(null, DrawPropertiesMode.MultiSelection);
            }
            public void ShowCommonProps(SceneBuilder.TreeModelResultCommonAttribValues prop)
            {
                controller.RefreshPropertiesList(prop.Props, DrawPropertiesMode.Common);
            }
        }
        private Context context;
        /// <summary>
        /// False when no facade is registered.
        /// </summary>
        public Boolean IsAnyFacadeActive
        {
            get
            {
                foreach (var f in facades)
                {
                    if (f.IsActive)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public PropertiesController()
        {
            // Created before any mode exists, because modes receive this context in their
            // constructors.
            context = new Context
            {
                controller = this
            };
            InitSettingsObserver();
            // The Favorite category starts opened; this list is passed to every facade that
            // registers.
            openedCategories = new List<String> { UserText.Properties_Favorite };
            SceneBuilder.OnChangedAliasEvvirelName += SceneBuilder_OnChangeAliasEvvirelName;
            
            // Replaces the static map, so facades registered before this constructor ran are not
            // returned by GetFacade afterwards.
            propsFacadesDict = new Dictionary<PropertiesFacadeLocationEnum, PropertiesFacade>();
        }

        public void Tick()
        {
            // Example: two facades raise OnTick in frame 120; the first call stores 120 and ticks
            // the mode, the second sees 120 already stored and does nothing.
            if (IsAnyFacadeActive && lastOnTickCalled != Time.frameCount)
            {
                lastOnTickCalled = Time.frameCount;
                currentMode?.Tick();
            }
        }
        List<string> openedCategories = null;

        #region Controll Facades

        public DrawPropertiesMode propDrawMode = DrawPropertiesMode.None;

        static Dictionary<PropertiesFacadeLocationEnum, PropertiesFacade> propsFacadesDict = new Dictionary<PropertiesFacadeLocationEnum, PropertiesFacade>();
        public void ApplyFacade(PropertiesFacade facade)
        {
            var key = facade.CurrentFacadeLocation;
            // Only one facade per location: a second one with the same location is logged and is
            // neither stored, subscribed nor filled.
            if (propsFacadesDict.ContainsKey(key))
            {
                Debug.LogError($"Already has facade with {key} location");
                return;
            }
            propsFacadesDict[key] = facade;
            facades.Add(facade);
            facade.ApplyOpenedCategoriesList(openedCategories);
            facade.OnExportToXlsBtnClicked += ExportToXLS;
            facade.OnShowCommonPropertiesBtnClicked += Facade_OnShowCommonPropertiesBtnClicked;
            facade.OnExitCommonPropsBtnClicked += Facade_OnExitCommonPropsBtnClicked;
            facade.OnShowLastInteractedBtnClicked += Facade_OnShowLastInteractedBtnClicked;
            facade.OnExitLastInteractedModeBtnClicked += Facade_OnExitLastInteractedModeBtnClicked;
            facade.OnTick += Tick;
            facade.OnRefreshCurrentPropertiesRequested += Facade_OnRefreshCurrentPropertiesRequested;
            
            // A facade registered late is filled with the rows the other facades already show.
            ApplyCurrentDataToFacade(facade);
        }

        private void ApplyCurrentDataToFacade(PropertiesFacade facade)
        {
            EntityID? lastSelected = SceneBuilder.Instance?.TreeModel?.LastInteracted;
            // The last interacted entity is passed on only while it is still selected; otherwise
            // facades receive null.
            if (lastSelected != null &&
                lastSelected != null &&
                SceneBuilder.Instance.TreeModel.GetIsSelected(lastSelected.Value) == false)
            {
                lastSelected = null;
            }
            var categories = new List<PropertyCondition.NameType>();
            // When there is no loaded project or no UserProps, the call is skipped and the empty
            // list is passed on.
            LoadedProject.Instance?.UserProps?.GetCategories(out categories);
            facade.ShowProperties(properties, categories, propDrawMode, lastSelected, selectedCount);
            facade.SetLastInteractedName(lastInteractedName, selectedCount);
        }
        /// <summary>
        /// Returns the registered facade for the location; if none is registered, SceneScreenMode
        /// falls back to the PropertiesFacadeSceneScreen singleton and any other location gives
        /// null. The fallback is not added to the map.
        /// </summary>
        public static PropertiesFacade GetFacade(PropertiesFacadeLocationEnum loc)
        {
            PropertiesFacade facade = null;
            propsFacadesDict.TryGetValue(loc, out facade);
            if (facade == null)
            {
                facade = TrySpawnFacade(loc);
            }
            return facade;
        }
        private static PropertiesFacade TrySpawnFacade(PropertiesFacadeLocationEnum loc)
        {
            PropertiesFacade result = null;
            if (loc == PropertiesFacadeLocationEnum.SceneScreenMode)
            {
                result = Singleton<PropertiesFacadeSceneScreen>.Instance;
            }
            return result;
        }
        #endregion

        #region Facade Handlers
        public void RefreshCurrentPropertiesRequest_Handler()
        {
            RefreshEntities();
        }
        private void Facade_OnRefreshCurrentPropertiesRequested()
        {
            RefreshEntities();
        }

        private void Facade_OnExitLastInteractedModeBtnClicked()
        {
            EnterToDefaultMode();
        }

        private void Facade_OnShowLastInteractedBtnClicked()
        {
            EnterToLastInteractedMode();
        }

        private void Facade_OnExitCommonPropsBtnClicked()
        {
            // Leaving common-properties view shows the multi-selection state with no rows, without
            // asking the mode to reload.
            RefreshPropertiesList(null, DrawPropertiesMode.MultiSelection);
        }

        private void Facade_OnShowCommonPropertiesBtnClicked()
        {
            // The current mode runs the loader, and its result comes back through
            // context.ShowCommonProps in Common mode.
            currentMode.AddLoader(new LoadCommonProps(context.ShowCommonProps));
        }
        #endregion

        public void RefreshEntities()
        {
            currentMode?.ReloadProps();
        }

        /// <summary>
        /// Central refresh: records selection count and mode, rebuilds rows from attValues (null
        /// gives no rows), then pushes the same row list, categories and last interacted entity to
        /// each facade.
        /// </summary>
        public void RefreshPropertiesList(List<AttribValue> attValues, DrawPropertiesMode propMode)
        {
            // Without a scene nothing changes: previous rows, mode and count stay as they were.
            if (SceneBuilder.Instance == null) { return; }

            selectedCount = SceneBuilder.Instance.TreeModel.CountSelected;
            propDrawMode = propMode;
            properties.Clear();
            if (attValues != null)
            {
                foreach (var att in attValues)
                {
                    properties.Add(new PropertyData(att)); ;
                }
            }
            EntityID? lastSelected = SceneBuilder.Instance.TreeModel.LastInteracted;
            if (lastSelected != null && 
                SceneBuilder.Instance.TreeModel.GetIsSelected(lastSelected.Value) == false)
            {
                lastSelected = null;
            }
            var categories = new List<PropertyCondition.NameType>();
            LoadedProject.Instance?.UserProps?.GetCategories(out categories);
            foreach (var f in facades)
            {
                f.ShowProperties(           properties, categories, propMode, lastSelected, selectedCount);
                f.SetLastInteractedName(    lastInteractedName, selectedCount);
            }
        }

        public void RefreshOnSceneLoaded()
        {
            // Switches to last-interacted mode first, whose reload refreshes the rows, then lets
            // each facade update itself.
            EnterToLastInteractedMode();
            
            foreach (var f in facades)
            {
                f.RefreshOnSceneLoaded();
            }
        }

        private void SceneBuilder_OnChangeAliasEvvirelName()
        {
            RefreshEntities();
        }

        /// <summary>
        /// Read on each access, so handlers always go to the settings object current at that
        /// moment.
        /// </summary>
        Paramerters CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;
        #region UnitsViewObserver
        private void InitSettingsObserver()
        {
            CurrentSettings.LinearUnitsChanged      += CurrentSettings_OnUnitsChanged;
            CurrentSettings.AngularUnitsChanged     += CurrentSettings_FindItemsAngularUnitsChanged;
            CurrentSettings.DecimalPrecisionChanged += CurrentSettings_FindItemsDecimalPrecisionChanged;
            CurrentSettings.FractionPrecisionChanged+= CurrentSettings_FindItemsFractionPrecisionChanged;
            CurrentSettings.OnUIScaleWasChanged     += CurrentSettings_OnUIScaleWasChanged;
        }

        private void CurrentSettings_OnUIScaleWasChanged(UIScaleEnum scale)
        {
            facades.ForEach(f => { f.OnUIScaleChangeHandler(); });
        }

        private void CurrentSettings_FindItemsFractionPrecisionChanged(FeetAccuracyEnum feetAcuracy)
        {
            RefreshPropertiesUnitsAtAll();
        }
        private void CurrentSettings_FindItemsDecimalPrecisionChanged(MeterAccuracyEnum meterAccuracy)
        {
            RefreshPropertiesUnitsAtAll();
        }
        private void CurrentSettings_FindItemsAngularUnitsChanged(AngularUnitsEnum units)
        {
            RefreshPropertiesUnitsAtAll();
        }
        private void CurrentSettings_OnUnitsChanged(UnitsEnum units)
        {
            RefreshPropertiesUnitsAtAll();
        }
        /// <summary>
        /// Reformats without reloading: each row recomputes its text from its stored AttribValue,
        /// then facades redraw.
        /// </summary>
        private void RefreshPropertiesUnitsAtAll()
        {
            foreach (var p in properties)
            {
                p.RefreshDispalyUnits();
            }
            foreach (var f in facades)
            {
                f.RefreshDisplayUnits();
            }
        }
        #endregion
        #region Export
        /// <summary>
        /// Picks entities by draw mode: in LastInteracted mode the last interacted entity, or the
        /// single selected one when none; in Single or Common mode one selected entity through
        /// GetSelected. In None or MultiSelection mode the list stays empty and nothing is queued.
        /// </summary>
        void ExportToXLS(List<AttribBase> selectedAttribs)
        {
            if (SceneBuilder.Instance == null) { return; }
            var model = SceneBuilder.Instance.TreeModel;
            var entities = new List<EntityID>();
            if (propDrawMode == DrawPropertiesMode.LastInteracted)
            {
                var lastInteracted = SceneBuilder.Instance.TreeModel.LastInteracted;
                if (lastInteracted != null)
                {
                    entities.Add((EntityID)lastInteracted);
                }
                else if (model.CountSelected == 1)
                {
                    model.GetSelected(entities, 0, 1);
                }
            }
            else if (propDrawMode == DrawPropertiesMode.Single || propDrawMode == DrawPropertiesMode.Common)
            {
                model.GetSelected(entities, 0, 1);
            }
            if (entities.Count > 0)
            {
                // Runs as a threaded operation behind the waiting window; the lambda captures the
                // entity list and chosen attributes.
                WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Export properties to Csv", 
                    (cancelToken) => 
                    {
                        return SceneBuilder.Instance.TreeModel.ExportEntitiesToCsv(entities,selectedAttribs);
                    });
            }
        }
        #endregion

        #region Modes helpers

        void EnterToDefaultMode()
        {
            ChangeCurrentMode(() =>
            {
                // The new mode loads its properties before it becomes current.
                var mode = new DefaultMode(context);
                mode.ReloadProps();
                return mode;
            });
        }

        void EnterToLastInteractedMode()
        {
            ChangeCurrentMode(() =>
            {
                var mode = new LastInteractedMode(context);
                mode.ReloadProps();
                return mode;
            });
        }

        /// <summary>
        /// Order: close the old mode, build the new one (whose reload may already call back into
        /// RefreshPropertiesList), clear the flag, then activate it. A nested call is only logged
        /// and still proceeds.
        /// </summary>
        void ChangeCurrentMode(Func<IPropMode> modeGetter)
        {
            if (IsChangingState)
            {
                Debug.LogError($"Change ISectionMode recursive");
            }
            IsChangingState = true;
            if (currentMode != null)
            {
                currentMode.Close();
            }
            currentMode = modeGetter.Invoke();

            IsChangingState = false;
            currentMode.Activate();
        }
        #endregion

        /// <summary>
        /// Only stored; facades see the new name on the next RefreshPropertiesList or ApplyFacade.
        /// </summary>
        public void SetLastInteractedName(string name)
        {
            lastInteractedName = name;
        }
        
    }

}
