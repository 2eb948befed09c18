/*
 * Turns clash-detection settings into status values and user-facing notice text. It covers the
 * levels and grids models a clash test or project points at, and whether zone, clashing,
 * ignore-rule and issue-automation search sets still resolve. It also checks whether stamps,
 * assignees, watchers and appearance templates still exist. Low-level checks such as
 * GetModelState, GetGridModelsState and GetSearchsetStatus map raw references to the enums
 * declared at the top, and the message builders switch on those enums to pick a UserText string,
 * quote names and optionally wrap them in rich-text color tags. Many warning methods return an
 * attentionBorder flag that is true once any relevant setting is configured, so a control can be
 * highlighted even without a warning. Results read the scene, loaded-project, search-set, stamp
 * and account singletons at call time, so the same input can give different answers as models and
 * sets load.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using project.settings;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;

namespace aux
{
    using Marker = vim.Marker;
    /// <summary>
    /// Holds no static fields; every member works only from its arguments and the singletons it
    /// queries, so calls may be made in any order.
    /// </summary>
    public static class CDStateHelper
	{
		#region Enums

		/// <summary>
		/// Result of resolving one model reference; the member comments give each meaning. Grid
		/// checks treat only MISSING as a failure, and the levels mapping treats ID_ALL_MODELS as a
		/// usable, loaded source.
		/// </summary>
		public enum ModelIdState
		{
			NOT_SET = 0,	// model is not set at all
			ID_EMPTY,		// model is set, but its id is empty
			ID_ALL_MODELS,  // "(All models)" is used, so there is no id
			MISSING,		// model id is not valid
			EXISTS_NOT_LOADED, // exists, but isn't loaded into scene
			EXISTS_LOADED,  // loaded into the scene
		}

		/// <summary>
		/// Aggregate over a list of grid models: NO_CONFIG for a null or empty list, ANY_MISSING
		/// once any entry resolves to ModelIdState.MISSING, otherwise OK.
		/// </summary>
		public enum GridsState
		{
			NO_CONFIG = 0,
			ANY_MISSING = 1,
			OK = 2,
		}

		/// <summary>
		/// Levels counterpart of ModelIdState, produced by GetLevelsModelState. ERROR shares the
		/// value 0 with NO_CONFIG, so the two compare equal and one switch cannot carry case labels
		/// for both.
		/// </summary>
		public enum LevelsState
		{
			NO_CONFIG = 0,
			MISSING = 1,
			EXISTS_NOT_LOADED = 2,
			EXISTS_LOADED = 3,
			// the popups' error state: levels not configured
			ERROR = NO_CONFIG,
		}

		/// <summary>
		/// Outcome of GetSearchsetStatus: NOT_SET for a null reference, NOT_FOUND when the
		/// search-set API returns nothing, three link states copied from the loaded set's Status,
		/// and OK for any other Status.
		/// </summary>
		public enum SearchsetSettingStatus
		{
			NOT_SET = 0,
			NOT_FOUND = 1,
			RECURSIVE = 2,
			LINK_TO_DELETED = 3,
			LINK_TO_LOCAL = 4,
			OK = 5,
		}

		/// <summary>
		/// Extends SearchsetSettingStatus with NOT_SHARED, which GetSearchsetStatus2 returns for an
		/// OK personal set in a non-local project. Inserting NOT_SHARED moves OK from 5 to 6, so
		/// the two enums are converted by name, as GetSearchsetStatus2 does, not by casting the
		/// number.
		/// </summary>
		public enum SearchsetSettingStatus2
		{
			NOT_SET = 0,
			NOT_FOUND = 1,
			RECURSIVE = 2,
			LINK_TO_DELETED = 3,
			LINK_TO_LOCAL = 4,
			NOT_SHARED = 5,
			OK = 6,
		}

        /// <summary>
        /// Result of GetAppearanceStatus; values are implicit, from 0 for NOT_FOUND up to 5 for OK.
        /// </summary>
        public enum CDAppearanceTemplateStatus
        {
            NOT_FOUND = 0,
            LINK_TO_MISSING_SEARCHSET,
            LINK_TO_RECURSIVE_SEARCHSET,
            LINK_TO_LOCAL_SEARCHSET,
            LOCAL,
            OK,
        }

		#endregion


		/// <summary>
		/// Null means no model was chosen. The all-models flag is tested before the id, so an "(All
		/// models)" entry never reaches the id lookup, even when its EntityId is empty.
		/// </summary>
		public static ModelIdState GetModelState(EntityIdNamed? model)
		{
			if (model == null)
			{
				return ModelIdState.NOT_SET;
			}

			if (model.Value.IsAllModels)
			{
				return ModelIdState.ID_ALL_MODELS;
			}

			return GetModelState(model.Value.EntityId);
		}

		/// <summary>
		/// Checks run in a fixed order. An empty id wins over everything; then, with a scene
		/// present, a valid id is split by whether its link is loaded. With no SceneProps instance
		/// every non-empty id reports MISSING, so models read as missing until a scene exists.
		/// </summary>
		public static ModelIdState GetModelState(EntityID id)
		{
			if (id.IsEmpty)
			{
				return ModelIdState.ID_EMPTY;
			}
			if (SceneProps.Instance != null)
			{
				if (id.IsValid)
				{
					if (!SceneProps.Instance.IsLinkLoaded(id))
					{
						return ModelIdState.EXISTS_NOT_LOADED;
					}
					return ModelIdState.EXISTS_LOADED;
				}
				// The id is non-empty but not valid in the current scene.
				return ModelIdState.MISSING;
			}

			return ModelIdState.MISSING;
		}

		/// <summary>
		/// Collapses NOT_SET and ID_EMPTY into NO_CONFIG and maps ID_ALL_MODELS to EXISTS_LOADED.
		/// Any result other than NO_CONFIG comes from a non-null model, so callers may read
		/// model.Value for MISSING and the EXISTS states. The trailing return only runs for a value
		/// outside the listed cases.
		/// </summary>
		public static LevelsState GetLevelsModelState(EntityIdNamed? model)
		{
			switch (GetModelState(model))
			{
				case ModelIdState.NOT_SET:
				case ModelIdState.ID_EMPTY:
					return LevelsState.NO_CONFIG;
				case ModelIdState.MISSING:
					return LevelsState.MISSING;
				case ModelIdState.EXISTS_NOT_LOADED:
					return LevelsState.EXISTS_NOT_LOADED;
				case ModelIdState.ID_ALL_MODELS:
				case ModelIdState.EXISTS_LOADED:
					return LevelsState.EXISTS_LOADED;
			}

			return LevelsState.NO_CONFIG;
		}

                #region Levels GUI in settings and user notices

                /// <summary>
                /// Fixes isProjectCustomization to true, which selects the project-wide "not
                /// configured" wording. It then reduces the state to isMissing, which is false for
                /// both NO_CONFIG and the EXISTS states.
                /// </summary>
                public static (bool isMissing, string message, string messageInfo) GetProjectLevelsMessage(
                        EntityIdNamed? projectModel,
                        bool isUseLevelAbovePoint,
                        string existColor,
                        string missingColor)
                {
                        var (state, message, messageInfo) = GetLevelsMessage(projectModel, isProjectCustomization: true, isUseLevelAbovePoint, existColor, missingColor);
                        return (state == LevelsState.MISSING, message, messageInfo);
                }

                /// <summary>
                /// Custom-levels counterpart of GetProjectLevelsMessage; only the "not configured"
                /// text differs.
                /// </summary>
                public static (bool isMissing, string message, string messageInfo) GetCustomLevelsMessage(
                        EntityIdNamed? projectModel,
                        bool isUseLevelAbovePoint,
                        string existColor,
                        string missingColor)
		{
                        var (state, message, messageInfo) = GetLevelsMessage(projectModel, isProjectCustomization: false, isUseLevelAbovePoint, existColor, missingColor);
                        return (state == LevelsState.MISSING, message, messageInfo);
                }

                /// <summary>
                /// Builds the settings-panel text for a levels model. message describes the state,
                /// with the model name colored by existColor or missingColor. messageInfo is filled
                /// only when the model exists and tells whether the level above the clash or the
                /// clash's own level is used. Example: a valid but unloaded model gives
                /// EXISTS_NOT_LOADED, a "using levels" message, and LevelOfTheClash when
                /// isUseLevelAbovePoint is false.
                /// </summary>
                public static (LevelsState, string message, string messageInfo) GetLevelsMessage(
                        EntityIdNamed? projectModel,
                        bool isProjectCustomization,
                        bool isUseLevelAbovePoint,
                        string existColor,
                        string missingColor)
                {
                        string message = string.Empty;
                        string messageInfo = string.Empty;
                        LevelsState state = GetLevelsModelState(projectModel);
                        switch (state)
                        {
                                case LevelsState.NO_CONFIG:
                                        message = isProjectCustomization
                                                        ? UserText.ProjectLevelsAreNotConfigured
                                                : UserText.CustomLevelsAreNotConfigured;
                                        break;
                                case LevelsState.MISSING:
                                        // projectModel is non-null here, since MISSING is only
                                        // produced for a non-null model.
                                        message = GetMsgMissingLevel(projectModel.Value, missingColor);
                                        break;
                                case LevelsState.EXISTS_NOT_LOADED:
                                case LevelsState.EXISTS_LOADED:
                                        message = GetMsgUsingLevels(projectModel.Value, existColor);
                                        messageInfo = isUseLevelAbovePoint
                                                        ? UserText.LevelAboveTheClash
                                                        : UserText.LevelOfTheClash;
                                break;
                        }
                        return (state, message, messageInfo);
                }

                /// <summary>
                /// Unpacks CollectAll and IsLevel from the clash metadata and delegates.
                /// </summary>
                public static (bool usingLevels, bool hasWarning, string message, bool attentionBorder) GetLevelInfoMetadataWarning(SClashesTestClashMetadata metadata,
                                                                                                                EntityIdNamed? clashTestModel,
                                                                                                                EntityIdNamed? projectModel)
                {
                        return GetLevelInfoMetadataWarning(metadata.CollectAll, metadata.IsLevel, clashTestModel, projectModel);
                }

                /// <summary>
                /// collectAll takes precedence over collectLevels. With collectAll the lenient
                /// "broken" check runs; with only collectLevels the strict check runs, which also
                /// complains when no levels model is set. With neither, usingLevels and
                /// attentionBorder are false and there is no message. attentionBorder is filled by
                /// each branch's tuple deconstruction.
                /// </summary>
                public static (bool usingLevels, bool hasWarning, string message, bool attentionBorder) GetLevelInfoMetadataWarning(bool collectAll, bool collectLevels,
                                                                                                                                    EntityIdNamed? clashTestModel,
                                                                                                                                    EntityIdNamed? projectModel)
                {
                        bool usingLevels = false;
                        bool hasWarning = false;
                        string message = string.Empty;
                        bool attentionBorder;

                        if (collectAll)
                        {
                                usingLevels = true;
                                (hasWarning, message, attentionBorder) = GetLevelsBrokenWarning(clashTestModel, projectModel);
                        }
                        else if (collectLevels)
                        {
                                usingLevels = true;
                                (hasWarning, message, attentionBorder) = GetCantUseLevelsWarning(clashTestModel, projectModel);
                        }
                        else
                        {
                                attentionBorder = false;
                        }

                        return (usingLevels, hasWarning, message, attentionBorder);
                }

                /// <summary>
                /// The clash test's own model overrides the project model; the project model is
                /// consulted only when the clash test has NO_CONFIG. Only MISSING produces a
                /// warning, so an unset model on both sides stays silent. Messages use a null
                /// color, so names are plain.
                /// </summary>
                public static (bool hasWarning, string message, bool attentionBorder) GetLevelsBrokenWarning(EntityIdNamed? clashTestModel, EntityIdNamed? projectModel)
                {
                        bool hasWarning = false;
                        string message = string.Empty;

                        var clashTestState = GetLevelsModelState(clashTestModel);
                        var projectState = GetLevelsModelState(projectModel);

                        if (clashTestState != LevelsState.NO_CONFIG)
                        {
                                if (clashTestState == LevelsState.MISSING)
                                {
                                        hasWarning = true;
                                        message = GetMsgMissingLevel(clashTestModel.Value, null);
                                }
                        }
                        else
                        {
                                if (projectState == LevelsState.MISSING)
                                {
                                        hasWarning = true;
                                        message = GetMsgMissingLevel(projectModel.Value, null);
                                }
                        }

                        // True when at least one of the two models is configured, even with no
                        // warning. Example: clash test unset and project model loaded gives true
                        // with hasWarning false.
                        bool attentionBorder = !(clashTestState == LevelsState.NO_CONFIG && projectState == LevelsState.NO_CONFIG);

                        return (hasWarning, message, attentionBorder);
                }

                /// <summary>
                /// Uses the same precedence as GetLevelsBrokenWarning, but when neither side has a
                /// levels model it warns with NoLevelsModelSpecified. attentionBorder is false in
                /// that case, because both states are NO_CONFIG.
                /// </summary>
                public static (bool hasWarning, string message, bool attentionBorder) GetCantUseLevelsWarning(EntityIdNamed? clashTestModel, EntityIdNamed? projectModel)
                {
                        bool hasWarning = false;
                        string message = string.Empty;

                        var clashTestState = GetLevelsModelState(clashTestModel);
                        var projectState = GetLevelsModelState(projectModel);

                        if (clashTestState != LevelsState.NO_CONFIG)
                        {
                                if (clashTestState == LevelsState.MISSING)
                                {
                                        hasWarning = true;
                                        message = GetMsgMissingLevel(clashTestModel.Value, null);
                                }
                        }
                        else if (projectState != LevelsState.NO_CONFIG)
                        {
                                if (projectState == LevelsState.MISSING)
                                {
                                        hasWarning = true;
                                        message = GetMsgMissingLevel(projectModel.Value, null);
                                }
                        }
                        else
                        {
                                hasWarning = true;
                                message = UserText.NoLevelsModelSpecified;
                        }

                        bool attentionBorder = !(clashTestState == LevelsState.NO_CONFIG && projectState == LevelsState.NO_CONFIG);

                        return (hasWarning, message, attentionBorder);
                }

		#endregion

		#region Grids GUI in settings and user notices

		/// <summary>
		/// Passes a proximity only when grid intersections are stored in proximity, so the tagging
		/// hint appears only then. isMissing is true only for ANY_MISSING.
		/// </summary>
		public static (bool isMissing, string message, string messageInfo) GetProjectGridsMessage(GridModels grids, string color)
		{
			var models = grids.LinkIdNameds;
			float? proximity = grids.IsStoreGridIntersectionsInProximity ? grids.ProximityOfGridIntersections : (float?)null;

            var (state, message, messageInfo) = GetGridsMessage(models, proximity, isProjectCustomization:true, color);
            return (state == GridsState.ANY_MISSING, message, messageInfo);
        }

        /// <summary>
        /// Missing models are not collected, because ANY_MISSING uses the short text and only OK
        /// names the models. For OK, message lists every model with the names colored, and
        /// messageInfo holds the proximity hint or stays empty.
        /// </summary>
        public static (GridsState, string message, string messageInfo) GetGridsMessage(IReadOnlyCollection<EntityIdNamed> descriptors, float? proximity, bool isProjectCustomization, string color)
        {
            const bool collectMissings = false;
            var (state, _) = GetGridModelsState(descriptors, collectMissings);

            string message = string.Empty;
            string messageInfo = string.Empty;

            switch (state)
            {
                case GridsState.NO_CONFIG:
                    message = isProjectCustomization
                                ? UserText.ProjectGridsAreNotConfigured
                        : UserText.CustomGridsAreNotConfigured;
                    break;
                case GridsState.ANY_MISSING:
                    message = UserText.GridsModelsAreMissingShort;
                    break;
                case GridsState.OK:
                    message = GetMsgUsingGrids(descriptors, color);
                    messageInfo = GetWayOfTaggingMessage();
                    break;
            }

            return (state, message, messageInfo);

            // Reads the captured proximity, formats the length through UnitsConverter and inserts
            // it into ProximityForTagging. Returns an empty string when there is no proximity.
            string GetWayOfTaggingMessage()
            {
                if (!proximity.HasValue)
                {
                    return string.Empty;
                }

                var f = UnitsConverter.FormatLengthToString(proximity.Value, true);
                return string.Format(UserText.ProximityForTagging, f);
            }
        }

		/// <summary>
		/// Unpacks CollectAll and IsGrid and delegates. shortWaring picks the one-line text over
		/// the one that lists the missing model names.
		/// </summary>
		public static (bool usingGrids, bool hasWarning, string message, bool attentionBorder) GetGridInfoMetadataWarning(SClashesTestClashMetadata metadata,
																														  IEnumerable<EntityIdNamed> clashTestModels,
																														  IEnumerable<EntityIdNamed> projectModels,
																														  bool shortWaring)
		{
            return GetGridInfoMetadataWarning(metadata.CollectAll, metadata.IsGrid, clashTestModels, projectModels, shortWaring);
		}

		/// <summary>
		/// Same precedence as the levels variant: collectAll runs the broken check, collectGrids
		/// alone runs the strict check, and neither means grids are unused with no border.
		/// </summary>
		public static (bool usingGrids, bool hasWarning, string message, bool attentionBorder) GetGridInfoMetadataWarning(bool collectAll, bool collectGrids,
                                                                                                                            IEnumerable<EntityIdNamed> clashTestModels,
                                                                                                                            IEnumerable<EntityIdNamed> projectModels,
                                                                                                                            bool shortWaring)
		{
            bool usingGrids = false;
            bool hasWarning = false;
            string message = string.Empty;
            bool attentionBorder;

            if (collectAll)
            {
                usingGrids = true;
                (hasWarning, message, attentionBorder) = GetGridsBrokenWarning(clashTestModels, projectModels, shortWaring);
            }
            else if (collectGrids)
            {
                usingGrids = true;
                (hasWarning, message, attentionBorder) = GetCantUseGridsWarning(clashTestModels, projectModels, shortWaring);
            }
            else
            {
                attentionBorder = false;
            }

            return (usingGrids, hasWarning, message, attentionBorder);
        }

        /// <summary>
        /// Missing models are gathered only for the long form, because only GetMsgMissingGrids
        /// reads their names; in short form the sets stay null and are never touched. A non-empty
        /// clash-test list overrides the project list. An unconfigured setup on both sides is
        /// silent.
        /// </summary>
        public static (bool hasWarning, string message, bool attentionBorder) GetGridsBrokenWarning(IEnumerable<EntityIdNamed> clashTestModels, IEnumerable<EntityIdNamed> projectModels, bool shortWaring)
        {
            bool collectMissings = !shortWaring;
            var (clashTestState, missingClashTestModels) = GetGridModelsState(clashTestModels, collectMissings);
            var (projectState, missingProjectModels) = GetGridModelsState(projectModels, collectMissings);

            bool hasWarning = false;
            string message = string.Empty;

            if (clashTestState != GridsState.NO_CONFIG)
            {
                if (clashTestState == GridsState.ANY_MISSING)
                {
                    hasWarning = true;
                    message = shortWaring
                                ? UserText.GridsModelsAreMissingShort
                                : GetMsgMissingGrids(missingClashTestModels);
                }
            }
            else
            {
                if (projectState == GridsState.ANY_MISSING)
                {
                    hasWarning = true;
                    message = shortWaring
                                ? UserText.GridsModelsAreMissingShort
                                : GetMsgMissingGrids(missingProjectModels);
                }
            }

            // True if either list is non-empty.
            bool attentionBorder = !(clashTestState == GridsState.NO_CONFIG && projectState == GridsState.NO_CONFIG);

            return (hasWarning, message, attentionBorder);
        }

        /// <summary>
        /// Like GetGridsBrokenWarning, but empty clash-test and project lists together warn with
        /// NoGridsModelSpecified. shortWaring defaults to the long form that names the models.
        /// </summary>
        public static (bool hasWarning, string message, bool attentionBorder) GetCantUseGridsWarning(IEnumerable<EntityIdNamed> clashTestModels, IEnumerable<EntityIdNamed> projectModels, bool shortWaring = false)
        {
            bool collectMissings = !shortWaring;
            var (clashTestState, missingClashTestModels) = GetGridModelsState(clashTestModels, collectMissings);
            var (projectState, missingProjectModels) = GetGridModelsState(projectModels, collectMissings);

            bool hasWarning = false;
            string message = string.Empty;

            if (clashTestState != GridsState.NO_CONFIG)
            {
                if (clashTestState == GridsState.ANY_MISSING)
                {
                    hasWarning = true;
                    message = shortWaring
                                ? UserText.GridsModelsAreMissingShort
                                : GetMsgMissingGrids(missingClashTestModels);
                }
            }
            else
            {
                if (projectState != GridsState.NO_CONFIG)
                {
                    if (projectState == GridsState.ANY_MISSING)
                    {
                        hasWarning = true;
                        message = shortWaring
                                    ? UserText.GridsModelsAreMissingShort
                                    : GetMsgMissingGrids(missingProjectModels);
                    }
                }
                else
                {
                    hasWarning = true;
                    message = UserText.NoGridsModelSpecified;
                }
            }

            bool attentionBorder = !(clashTestState == GridsState.NO_CONFIG && projectState == GridsState.NO_CONFIG);

            return (hasWarning, message, attentionBorder);
        }

        /// <summary>
        /// Checks only the project grid models. Unlike the clash-test checks, an empty or null list
        /// is itself a warning; OK gives none.
        /// </summary>
        public static (bool hasWarning, string message) GetMapGridMissingOrNoModelWarning(IEnumerable<EntityIdNamed> projectModels, bool shortWaring)
        {
            bool collectMissing = !shortWaring;
            var (projectState, missingProjectModels) = GetGridModelsState(projectModels, collectMissing);

            bool hasWarning = false;
            string message = string.Empty;

            switch (projectState)
            {
                case GridsState.NO_CONFIG:
                    hasWarning = true;
                    message = UserText.NoGridsModelSpecified;
                    break;

                case GridsState.ANY_MISSING:
                    hasWarning = true;
                    message = shortWaring
                                ? UserText.GridsModelsAreMissingShort
                                : GetMsgMissingGrids(missingProjectModels);
                    break;
            }

            return (hasWarning, message);
        }
                /// <summary>
                /// A null or empty list gives NO_CONFIG and a null set. Each entry goes through
                /// GetModelState, and only MISSING counts, so empty ids, "(All models)" entries and
                /// unloaded models pass. With collectMissings false the loop stops at the first
                /// missing model and returns a null set. With collectMissings true it gathers every
                /// missing model, and the HashSet merges duplicates. Example: [loaded A, missing B,
                /// missing C] with collecting gives (ANY_MISSING, {B, C}).
                /// </summary>
                public static (GridsState, HashSet<EntityIdNamed>) GetGridModelsState(IEnumerable<EntityIdNamed> models, bool collectMissings)
		{
			if (models != null && models.Any())
			{
				var state = GridsState.OK;
				// Created lazily, so a list with no missing model returns a null set rather than
				// an empty one.
				HashSet<EntityIdNamed> missings = null;
				foreach (var model in models)
				{
					if (GetModelState(model) == ModelIdState.MISSING)
					{
						state = GridsState.ANY_MISSING;

						if (!collectMissings)
						{
							break;
						}
						else
						{
							if (missings == null)
							{
								missings = new HashSet<EntityIdNamed>() { model };
							}
							else
							{
								missings.Add(model);
							}
						}
					}
				}

				return (state, missings);
			}

			return (GridsState.NO_CONFIG, null);
		}

		/// <summary>
		/// Joins the models' Name values through the AllNames extension for the grid messages.
		/// </summary>
		private static string AllNames(IReadOnlyCollection<EntityIdNamed> collection)
		{
			return collection.AllNames(m => m.Name);
		}

		#endregion

		#region Zones GUI in settings and user notices

		/// <summary>
		/// A null reference gives NOT_SET. Otherwise the set is looked up through the search-set
		/// API, and a null result means NOT_FOUND with no loaded set. The loaded set's Status
		/// selects one of the link states; any other Status counts as OK. The loaded set is
		/// returned alongside the status so that later checks, such as sharing, can use it.
		/// </summary>
		public static (SearchsetSettingStatus status, MarkerSearchSet loadedSearchset) GetSearchsetStatus(SetRef searchset)
		{
			if (searchset == null)
			{
				return (SearchsetSettingStatus.NOT_SET, null);
			}

			var loadedSearchset = Marker.api.SearchSets.GetLoaded(searchset, true);
			if (loadedSearchset == null)
			{
				return (SearchsetSettingStatus.NOT_FOUND, null);
			}

			var searchSetStatus = loadedSearchset.Status;
			switch (searchSetStatus)
			{
				case vim.MarkerSearchSet.SearchSetStatus.RecursiveLink:
					return (SearchsetSettingStatus.RECURSIVE, loadedSearchset);
				case vim.MarkerSearchSet.SearchSetStatus.BrokenLink:
					return (SearchsetSettingStatus.LINK_TO_DELETED, loadedSearchset);
				case vim.MarkerSearchSet.SearchSetStatus.LinkFromSharedToPersonal:
					return (SearchsetSettingStatus.LINK_TO_LOCAL, loadedSearchset);
				default:
					return (SearchsetSettingStatus.OK, loadedSearchset);
			}
		}

		/// <summary>
		/// isMissing is true for every lookup or link failure, and also for a personal set in a
		/// non-local project, which GetSearchsetStatus still reports as OK. NOT_SET is not counted
		/// as missing and shows NoZonesSet. On success the message reports the objects the set
		/// finds, with its name colored.
		/// </summary>
		public static (bool isMissing, string message) GetProjectZonesMessage(SetRef searchsetRef, string color)
		{
			bool isMissing = false;

			var (status, searchSet) = GetSearchsetStatus(searchsetRef);

			string message;
			switch (status)
			{
				case SearchsetSettingStatus.NOT_SET:
					message = UserText.NoZonesSet;
					break;

				case SearchsetSettingStatus.NOT_FOUND:
				case SearchsetSettingStatus.RECURSIVE:
				case SearchsetSettingStatus.LINK_TO_DELETED:
				case SearchsetSettingStatus.LINK_TO_LOCAL:
					isMissing = true;
					message = GetMsgProblemWithASearchSet(searchSet, searchsetRef, color);
					break;

				case SearchsetSettingStatus.OK:
					if (IsPersonalSearchsetOnCloudProject(searchSet))
					{
						isMissing = true;
						message = GetMsgProblemWithASearchSet(searchSet, searchsetRef, color);
					}
					else
					{
						message = GetMsgObjectsFoundBySearchset(searchSet, color);
					}

					break;

				// Reached only for a value outside the declared enum members.
				default:
					isMissing = true;
					message = "unexpected error";
					break;
			}

			return (isMissing, message);
		}

		/// <summary>
		/// Returns false when no project is loaded, because a null IsLocal does not equal false. It
		/// is true only for a loaded non-local project together with a set whose share is Personal;
		/// a null set gives false.
		/// </summary>
		private static bool IsPersonalSearchsetOnCloudProject(MarkerSearchSet searchset)
		{
			return LoadedProject.Instance?.IsLocal == false
				&& searchset?.share == vim.MarkerSearchSet.ShareEnum.Personal;
		}

		/// <summary>
		/// Unpacks CollectAll and IsZone and delegates.
		/// </summary>
		public static (bool usingZones, bool hasWarning, string message, bool attentionBorder) GetZoneInfoMetadataWarning(SClashesTestClashMetadata metadata,
																														  ralveto.Project.Props5.Search.SetRef searchsetRef,
																														  bool shortWaring)
		{
			return GetZoneInfoMetadataWarning(metadata.CollectAll, metadata.IsZone, searchsetRef, shortWaring);
		}

		/// <summary>
		/// With collectAll, a null zone reference means zones are simply not used, so nothing is
		/// reported. With only collectZones the reference is required, and GetCantUseZonesWarning
		/// reports NoZonesSet for null.
		/// </summary>
		public static (bool usingZones, bool hasWarning, string message, bool attentionBorder) GetZoneInfoMetadataWarning(bool collectAll, bool collectZones,
                                                                                                                            ralveto.Project.Props5.Search.SetRef searchsetRef,
                                                                                                                            bool shortWaring)
		{
            bool usingZones = false;
            bool hasWarning = false;
            string message = string.Empty;
            bool attentionBorder = false;

            if (collectAll)
            {
                if (searchsetRef == null)
                {
                    attentionBorder = false;
                }
                else
                {
                    usingZones = true;
                    (hasWarning, message, attentionBorder) = GetZoneBrokenWarning(searchsetRef, shortWaring);
                }
            }
            else if (collectZones)
            {
                usingZones = true;
                (hasWarning, message, attentionBorder) = GetCantUseZonesWarning(searchsetRef, shortWaring);
            }
            else
            {
                attentionBorder = false;
            }

            return (usingZones, hasWarning, message, attentionBorder);
        }

        /// <summary>
        /// NOT_SET gives no warning and no border. NOT_FOUND always uses the missing-set text. The
        /// three link problems use the generic problem text in short form and the search-set status
        /// string in long form. A personal set in a non-local project warns as not shared.
        /// </summary>
        public static (bool hasWarning, string message, bool attentionBorder) GetZoneBrokenWarning(ralveto.Project.Props5.Search.SetRef searchsetRef, bool shortWaring)
        {
            bool hasWarning = false;
            string message = string.Empty;

            var (status, searchset) = GetSearchsetStatus(searchsetRef);

            switch (status)
            {
                case SearchsetSettingStatus.NOT_FOUND:
                    hasWarning = true;
                    // The loaded set is null for NOT_FOUND, so the display-name helper also
                    // receives the reference.
                    message = GetMsgZonesSetIsMissing(searchset, searchsetRef);
                    break;

                case SearchsetSettingStatus.RECURSIVE:
                case SearchsetSettingStatus.LINK_TO_DELETED:
                case SearchsetSettingStatus.LINK_TO_LOCAL:
                    hasWarning = true;
                    message = shortWaring
                                ? GetMsgProblemWithASearchSet(searchset, searchsetRef, null)
                                : HelperV5.searchSetStatusUtil.GetNodeStatusString(searchset);
                    break;

                case SearchsetSettingStatus.OK:
                    if (IsPersonalSearchsetOnCloudProject(searchset))
                    {
                        hasWarning = true;
                        message = shortWaring
                                    ? GetMsgProblemWithASearchSet(searchset, searchsetRef, null)
                                    : GetMsgZonesSetIsNotShared(searchset);
                    }
                    break;
            }

            bool attentionBorder = status != SearchsetSettingStatus.NOT_SET;

            return (hasWarning, message, attentionBorder);
        }

        /// <summary>
        /// Strict form of GetZoneBrokenWarning: an unset reference warns with NoZonesSet, while
        /// attentionBorder stays false for it.
        /// </summary>
        public static (bool hasWarning, string message, bool attentionBorder) GetCantUseZonesWarning(ralveto.Project.Props5.Search.SetRef searchsetRef, bool shortWaring = false)
        {
            bool hasWarning = false;
            string message = string.Empty;

            var (status, searchset) = GetSearchsetStatus(searchsetRef);

            switch (status)
            {
                case SearchsetSettingStatus.NOT_SET:
                    hasWarning = true;
                    message = UserText.NoZonesSet;
                    break;

                case SearchsetSettingStatus.NOT_FOUND:
                    hasWarning = true;
                    message = GetMsgZonesSetIsMissing(searchset, searchsetRef);
                    break;

                case SearchsetSettingStatus.RECURSIVE:
                case SearchsetSettingStatus.LINK_TO_DELETED:
                case SearchsetSettingStatus.LINK_TO_LOCAL:
                    hasWarning = true;
                    message = shortWaring
                                ? GetMsgProblemWithASearchSet(searchset, searchsetRef, null)
                                : HelperV5.searchSetStatusUtil.GetNodeStatusString(searchset);
                    break;

                case SearchsetSettingStatus.OK:
                    if (IsPersonalSearchsetOnCloudProject(searchset))
                    {
                        hasWarning = true;
                        message = shortWaring
                                    ? GetMsgProblemWithASearchSet(searchset, searchsetRef, null)
                                    : GetMsgZonesSetIsNotShared(searchset);
                    }
                    break;

                // Reached only for a value outside the declared members.
                default:
                    hasWarning = true;
                    message = "unexpected error";
                    break;
            }

            bool attentionBorder = status != SearchsetSettingStatus.NOT_SET;

            return (hasWarning, message, attentionBorder);
        }

        /// <summary>
        /// Converts each SearchsetSettingStatus member by name. OK is split into NOT_SHARED or OK
        /// through IsPersonalSearchsetOnCloudProject, using the loaded set that GetSearchsetStatus
        /// returned.
        /// </summary>
        public static SearchsetSettingStatus2 GetSearchsetStatus2(ralveto.Project.Props5.Search.SetRef searchsetRef)
        {
            var (status, searchSet) = GetSearchsetStatus(searchsetRef);
            switch (status)
            {
                case SearchsetSettingStatus.NOT_SET:
                    return SearchsetSettingStatus2.NOT_SET;
                case SearchsetSettingStatus.NOT_FOUND:
                    return SearchsetSettingStatus2.NOT_FOUND;
                case SearchsetSettingStatus.RECURSIVE:
                    return SearchsetSettingStatus2.RECURSIVE;
                case SearchsetSettingStatus.LINK_TO_DELETED:
                    return SearchsetSettingStatus2.LINK_TO_DELETED;
                case SearchsetSettingStatus.LINK_TO_LOCAL:
                    return SearchsetSettingStatus2.LINK_TO_LOCAL;
                case SearchsetSettingStatus.OK:
                    if (IsPersonalSearchsetOnCloudProject(searchSet))
                        return SearchsetSettingStatus2.NOT_SHARED;
                    else
                        return SearchsetSettingStatus2.OK;
                default:
                    return SearchsetSettingStatus2.OK;
            }
        }

        /// <summary>
        /// The _Info overloads pass duringCD false, which selects ClashingSearchsetsProblem. The
        /// two-list overload checks A and then B through join.
        /// </summary>
        public static (bool, string) GetSearchsetABWarning_Info(IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsets)
        {
            return GetAnySearchsetABHasAProblem(searchsets, duringCD: false);
        }

        public static (bool, string) GetSearchsetABWarning_Info(IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsetsA, IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsetsB)
        {
            return GetAnySearchsetABHasAProblem(join(searchsetsA, searchsetsB), duringCD: false);
        }

        /// <summary>
        /// The _CD overloads pass duringCD true, which selects ClashingSearchsetsProblemCD.
        /// </summary>
        public static (bool, string) GetSearchsetABWarning_CD(IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsets)
        {
            return GetAnySearchsetABHasAProblem(searchsets, duringCD: true);
        }

        public static (bool, string) GetSearchsetABWarning_CD(IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsetsA, IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsetsB)
        {
            return GetAnySearchsetABHasAProblem(join(searchsetsA, searchsetsB), duringCD: true);
        }

        /// <summary>
        /// Lazily yields A and then B. A null side is skipped, so two nulls give an empty sequence
        /// rather than an exception. Duplicates are kept.
        /// </summary>
        private static IEnumerable<ralveto.Project.Props5.Search.SetRef> join(
            IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsetsA,
            IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsetsB)
        {
            if (searchsetsA != null)
            {
                foreach (var ssa in searchsetsA)
                {
                    yield return ssa;
                }
            }

            if (searchsetsB != null)
            {
                foreach (var ssb in searchsetsB)
                {
                    yield return ssb;
                }
            }
        }

        /// <summary>
        /// Returns on the first set whose status is anything but OK, NOT_SET included, so a null
        /// entry in the list counts as a problem. Null or empty input, or all sets OK, gives
        /// (false, empty). The message does not say which set failed.
        /// </summary>
        public static (bool, string) GetAnySearchsetABHasAProblem(IEnumerable<ralveto.Project.Props5.Search.SetRef> searchsets, bool duringCD)
        {
            if (searchsets != null)
            {
                foreach (var searchset in searchsets)
                {
                    var searchsetStatus2 = GetSearchsetStatus2(searchset);
                    switch (searchsetStatus2)
                    {
                        case SearchsetSettingStatus2.NOT_SET:
                        case SearchsetSettingStatus2.NOT_FOUND:
                        case SearchsetSettingStatus2.RECURSIVE:
                        case SearchsetSettingStatus2.LINK_TO_DELETED:
                        case SearchsetSettingStatus2.LINK_TO_LOCAL:
                        case SearchsetSettingStatus2.NOT_SHARED:
                            if (duringCD)
                                return (true, UserText.ClashingSearchsetsProblemCD);
                            else
                                return (true, UserText.ClashingSearchsetsProblem);
                    }
                }
            }

            return (false, string.Empty);
        }

        /// <summary>
        /// Same mapping as the SetRef overload, for the nullable SSearchSetRef form used by issue
        /// automation.
        /// </summary>
        public static SearchsetSettingStatus2 GetSearchsetStatus2(SSearchSetRef? searchsetRef)
        {
            var (status, searchSet) = GetSearchsetStatus(searchsetRef);
            switch (status)
            {
                case SearchsetSettingStatus.NOT_SET:
                    return SearchsetSettingStatus2.NOT_SET;
                case SearchsetSettingStatus.NOT_FOUND:
                    return SearchsetSettingStatus2.NOT_FOUND;
                case SearchsetSettingStatus.RECURSIVE:
                    return SearchsetSettingStatus2.RECURSIVE;
                case SearchsetSettingStatus.LINK_TO_DELETED:
                    return SearchsetSettingStatus2.LINK_TO_DELETED;
                case SearchsetSettingStatus.LINK_TO_LOCAL:
                    return SearchsetSettingStatus2.LINK_TO_LOCAL;
                case SearchsetSettingStatus.OK:
                    if (IsPersonalSearchsetOnCloudProject(searchSet))
                        return SearchsetSettingStatus2.NOT_SHARED;
                    else
                        return SearchsetSettingStatus2.OK;
                default:
                    return SearchsetSettingStatus2.OK;
            }
        }

        /// <summary>
        /// SSearchSetRef counterpart of GetSearchsetStatus, with the same rules; a null value means
        /// NOT_SET.
        /// </summary>
        public static (SearchsetSettingStatus status, MarkerSearchSet loadedSearchset) GetSearchsetStatus(SSearchSetRef? searchset)
        {
            if (searchset == null)
            {
                return (SearchsetSettingStatus.NOT_SET, null);
            }

            var loadedSearchset = Marker.api.SearchSets.GetLoaded(searchset, true);
            if (loadedSearchset == null)
            {
                return (SearchsetSettingStatus.NOT_FOUND, null);
            }

            var searchSetStatus = loadedSearchset.Status;
            switch (searchSetStatus)
            {
                case vim.MarkerSearchSet.SearchSetStatus.RecursiveLink:
                    return (SearchsetSettingStatus.RECURSIVE, loadedSearchset);
                case vim.MarkerSearchSet.SearchSetStatus.BrokenLink:
                    return (SearchsetSettingStatus.LINK_TO_DELETED, loadedSearchset);
                case vim.MarkerSearchSet.SearchSetStatus.LinkFromSharedToPersonal:
                    return (SearchsetSettingStatus.LINK_TO_LOCAL, loadedSearchset);
                default:
                    return (SearchsetSettingStatus.OK, loadedSearchset);
            }
        }

		#endregion

		#region Advanced View (auomation) GUI in settings and user notices

		/// <summary>
		/// Produces two texts for automation sync. Blockers come from search sets (short form),
		/// then stamps, then assignees; each is added only when non-empty, and they are joined with
		/// newlines in that order. blockerMessages stays null when nothing blocks and is handed
		/// as-is to ListUtil.FormStringGeneric. Watchers go to warningMessagesCombined, which is
		/// null when no watcher is missing.
		/// </summary>
		public static void GetAdvancedAutomationITSyncWarnings(SClashesTestIssueAutomation automation,
															   out string blockerMessagesCombined,
															   out string warningMessagesCombined)
		{
			List<string> blockerMessages = null;

			var searchsetsBlockerMessage = GetAdvancedAutomationSearchsetsWarning(automation, isShortWarning:true);
			if (!string.IsNullOrEmpty(searchsetsBlockerMessage))
			{
				blockerMessages = new List<string> { searchsetsBlockerMessage };
			}

			var stampWarning = GetAdvancedAutomationStampsWarning(automation);
			if (!string.IsNullOrEmpty(stampWarning))
			{
				if (blockerMessages == null)
				{
					blockerMessages = new List<string>();
				}
				blockerMessages.Add(stampWarning);
			}

			var assigneeWarning = GetAdvancedAutomationAssigneesWarning(automation);
			if (!string.IsNullOrEmpty(assigneeWarning))
			{
				if (blockerMessages == null)
				{
					blockerMessages = new List<string>();
				}
				blockerMessages.Add(assigneeWarning);
			}

			blockerMessagesCombined = ListUtil.FormStringGeneric(blockerMessages, "\n", null);

			warningMessagesCombined = GetAdvancedAutomationWatchersWarning(automation);
		}

		/// <summary>
		/// Collects quoted names of sets whose status is NOT_FOUND; other problems are ignored.
		/// Null input and no missing sets both return null, never an empty list.
		/// </summary>
		public static List<string> GetAdvancedAutomationMissingSearchsetsCaptions(IEnumerable<SSearchSetRef> searchSets)
		{
			if (searchSets == null)
			{
				return null;
			}

			List<string> missingSetsCaptions = null;

			foreach (var searchSet in searchSets)
			{
				var status = GetSearchsetStatus2(searchSet);
				if (status == SearchsetSettingStatus2.NOT_FOUND)
				{
					if (missingSetsCaptions == null)
					{
						missingSetsCaptions = new List<string>();
					}
					missingSetsCaptions.Add(EnvelopInQuotes(HelperV5.GetSearchSetName(searchSet)));
				}
			}

			return missingSetsCaptions;
		}

		/// <summary>
		/// This and the next three overloads gather the automation's search sets, merged stamp
		/// abbreviations, assignee emails or watcher emails through IssueAutomationHelper and pass
		/// them to the list-based checks.
		/// </summary>
		public static string GetAdvancedAutomationSearchsetsWarning(SClashesTestIssueAutomation automation, bool isShortWarning)
		{
			return GetAdvancedAutomationSearchsetsWarning(ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationSearchSets(automation), isShortWarning);
		}

		public static string GetAdvancedAutomationStampsWarning(SClashesTestIssueAutomation automation)
		{
			return GetAdvancedAutomationStampsWarning(ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationStampAbbrsMerged(automation));
		}

		public static string GetAdvancedAutomationAssigneesWarning(SClashesTestIssueAutomation automation)
		{
			return GetAdvancedAutomationAssigneesWarning(ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationAssigneeEmailsMerged(automation));
		}

		public static string GetAdvancedAutomationWatchersWarning(SClashesTestIssueAutomation automation)
		{
			var (hasWarning, message) = GetWatchersWarning(ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationWatcherEmailsMerged(automation));
			// Reduces the tuple to a string that is null when there is no warning.
			return hasWarning ? message : null;
		}

		/// <summary>
		/// Sorts each set into one of three lists by GetSearchsetStatus2: NOT_FOUND as missing,
		/// NOT_SHARED as not shared, and NOT_SET plus the three link problems as problematic. OK
		/// sets are dropped, and each list stays null until needed. Null input returns null. Names
		/// come from HelperV5.GetSearchSetName and are quoted.
		/// </summary>
		public static string GetAdvancedAutomationSearchsetsWarning(IEnumerable<SSearchSetRef> searchSets, bool isShortWarning)
		{
			if (searchSets == null)
			{
				return null;
			}

			List<string> missingSetsCaptions = null;
			List<string> nonSharedSetsCaptions = null;
			List<string> problematicSetsCaptions = null;

			foreach (var searchSet in searchSets)
			{
				var status = GetSearchsetStatus2(searchSet);
				switch (status)
				{
					case SearchsetSettingStatus2.NOT_FOUND:
						if (missingSetsCaptions == null)
						{
							missingSetsCaptions = new List<string>();
						}
						missingSetsCaptions.Add(EnvelopInQuotes(HelperV5.GetSearchSetName(searchSet)));
						break;

					case SearchsetSettingStatus2.NOT_SHARED:
						if (nonSharedSetsCaptions == null)
						{
							nonSharedSetsCaptions = new List<string>();
						}
						nonSharedSetsCaptions.Add(EnvelopInQuotes(HelperV5.GetSearchSetName(searchSet)));
						break;

					case SearchsetSettingStatus2.NOT_SET:
					case SearchsetSettingStatus2.RECURSIVE:
					case SearchsetSettingStatus2.LINK_TO_DELETED:
					case SearchsetSettingStatus2.LINK_TO_LOCAL:
						if (problematicSetsCaptions == null)
						{
							problematicSetsCaptions = new List<string>();
						}
						problematicSetsCaptions.Add(EnvelopInQuotes(HelperV5.GetSearchSetName(searchSet)));
						break;
				}
			}

			return GetAdvancedAutomationSearchsetsWarning(missingSetsCaptions, nonSharedSetsCaptions, problematicSetsCaptions, isShortWarning);
		}

		/// <summary>
		/// Returns null when all three lists are empty. Otherwise each non-empty group adds a line
		/// in the order missing, not shared, problematic, with AppendLine only when an earlier
		/// group was written. One name uses the singular format. Several names use a format with
		/// the count, and for missing and problematic the names are shortened after two.
		/// </summary>
		private static string GetAdvancedAutomationSearchsetsWarning(List<string> missingSetsCaptions, List<string> nonSharedSetsCaptions, List<string> problematicSetsCaptions, bool isShortWarning)
		{
			bool missings = missingSetsCaptions != null && missingSetsCaptions.Count > 0;
			bool notShared = nonSharedSetsCaptions != null && nonSharedSetsCaptions.Count > 0;
			bool problematic = problematicSetsCaptions != null && problematicSetsCaptions.Count > 0;

			if (!missings && !notShared && !problematic)
			{
				return null;
			}

			// Example: one missing and two not-shared sets with isShortWarning give a missing line
			// and a line for two problematic sets. An existing problematic list is extended in
			// place, with the not-shared names after its own.
			if (isShortWarning && notShared)
			{
				// There is no 'short' caption of not shared error.
				if (!problematic)
				{
					problematicSetsCaptions = new List<string>();
					problematic = true;
				}
				problematicSetsCaptions.AddRange(nonSharedSetsCaptions);
				nonSharedSetsCaptions = null;
				notShared = false;
			}

			var sb = new StringBuilder();

			if (missings)
			{
				if (missingSetsCaptions.Count == 1)
				{
					sb.Append(string.Format(UserText.IssueAutomation_Advanced_MissingSearchsetFormat, missingSetsCaptions[0]));
				}
				else
				{
					string captions = GetGenericShortCaptionForList(missingSetsCaptions);
					sb.Append(string.Format(UserText.IssueAutomation_Advanced_XMissingSearchsetsFormat, missingSetsCaptions.Count, captions));
				}
			}

			if (notShared)
			{
				if (missings)
				{
					sb.AppendLine();
				}

				if (nonSharedSetsCaptions.Count == 1)
				{
					sb.Append(string.Format(UserText.IssueAutomation_Advanced_NotSharedSearchsetFormat, nonSharedSetsCaptions[0]));
				}
				else
				{
					// Not-shared names are listed in full, with no shortening.
					string captions = ListUtil.FormString(nonSharedSetsCaptions);
					sb.Append(string.Format(UserText.IssueAutomation_Advanced_XNotSharedSearchsetsFormat, nonSharedSetsCaptions.Count, captions));
				}
			}

			if (problematic)
			{
				if (missings || notShared)
				{
					sb.AppendLine();
				}

				if (problematicSetsCaptions.Count == 1)
				{
					// The short formats leave out the reference to the picker.
					string format = isShortWarning
									? UserText.IssueAutomation_Advanced_ProblematicSearchsetFormat
									: UserText.IssueAutomation_Advanced_ProblematicSearchsetReferToPickerFormat;
					sb.Append(string.Format(format, problematicSetsCaptions[0]));
				}
				else
				{
					string format = isShortWarning
									? UserText.IssueAutomation_Advanced_XProblematicSearchsetsFormat
									: UserText.IssueAutomation_Advanced_XProblematicSearchsetsReferToPickerFormat;
					string captions = GetGenericShortCaptionForList(problematicSetsCaptions);
					sb.Append(string.Format(format, problematicSetsCaptions.Count, captions));
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Checks each abbreviation against the Stamps singleton and collects the unknown ones,
		/// quoted. Returns null when none are missing. One missing stamp uses
		/// ClashDetection_StampMissing; several give the count and a caption that shows up to 9
		/// names in full and shortens beyond that.
		/// </summary>
		private static string GetAdvancedAutomationStampsWarning(List<string> stampAbbrs)
		{
			List<string> missingAbbrs = null;

			if (stampAbbrs != null)
			{
				foreach (var abbr in stampAbbrs)
				{
					bool exists = LSingleton<Stamps>.Instance.IsExistsAbreviation(abbr);

					if (!exists)
					{
						if (missingAbbrs == null)
						{
							missingAbbrs = new List<string>();
						}
						missingAbbrs.Add(EnvelopInQuotes(abbr));
					}
				}
			}

			if (missingAbbrs == null || missingAbbrs.Count == 0)
			{
				return null;
			}

			if (missingAbbrs.Count == 1)
			{
				return string.Format(UserText.ClashDetection_StampMissing, missingAbbrs[0]);
			}
			else
			{
				string captions = GetGenericShortCaptionForList(missingAbbrs, visibleNameCountSoftLimit: 8);
				return string.Format(UserText.IssueAutomation_Advanced_XMissingStampsFormat, missingAbbrs.Count, captions);
			}
		}

		/// <summary>
		/// Collects quoted emails that IsUserMissing reports; null or empty emails never count.
		/// Returns null when none are missing. One uses the single-assignee text; several give the
		/// count plus a caption shortened after two names.
		/// </summary>
		private static string GetAdvancedAutomationAssigneesWarning(List<string> assigneeEmails)
		{
			List<string> missingUsersCaptions = null;

			if (assigneeEmails != null)
			{
				foreach (var email in assigneeEmails)
				{
					if (IsUserMissing(email))
					{
						if (missingUsersCaptions == null)
						{
							missingUsersCaptions = new List<string>();
						}
						missingUsersCaptions.Add(EnvelopInQuotes(email));
					}
				}
			}

			if (missingUsersCaptions == null || missingUsersCaptions.Count == 0)
			{
				return null;
			}

			if (missingUsersCaptions.Count == 1)
			{
				return string.Format(UserText.ClashDetection_AssigneeMissing, missingUsersCaptions[0]);
			}
			else
			{
				string captions = GetGenericShortCaptionForList(missingUsersCaptions);
				return string.Format(UserText.IssueAutomation_Advanced_XMissingAssigneesFormat, missingUsersCaptions.Count, captions);
			}
		}

		/// <summary>
		/// Shows every name when the count is at most the soft limit plus one; above that, it shows
		/// the first soft-limit names and the remainder as a number. Example with limit 2: 3 names
		/// are all listed; 5 names give the first two and "3 others". Null input gives null.
		/// </summary>
		private static string GetGenericShortCaptionForList(IReadOnlyCollection<string> captions, int visibleNameCountSoftLimit = 2)
		{
			if (captions == null)
			{
				return null;
			}

			int totalCount = captions.Count;
			int limit = visibleNameCountSoftLimit + 1;

			if (totalCount > limit)
			{
				string captionsPartial = ListUtil.FormString(captions.Take(visibleNameCountSoftLimit));
				return string.Format(UserText.IssueAutomation_Advanced_XAndYOthersFormat, captionsPartial, totalCount - visibleNameCountSoftLimit);
			}
			else
			{
				string captionsFull = ListUtil.FormString(captions);
				return captionsFull;
			}
		}

		#endregion

		#region Ingore GUI in settings and user notices

		/// <summary>
		/// A null or empty rule list gives null. Otherwise, rule by rule, each rule's SearchSets
		/// and then SearchSetsB are yielded lazily with no deduplication, so a set used by two
		/// rules is checked and listed twice.
		/// </summary>
		public static string GetIgnoreClashesSearchSetWarningCaption(List<ClashTestIgnoreRule> ignoreRules, bool isShortWarning)
		{
			if (ignoreRules == null || ignoreRules.Count == 0)
			{
				return null;
			}

			return GetIgnoreClashesSearchSetWarningCaption(GetAllUniqueSearchSetsFromIgnoreRules(), isShortWarning);

			// Local iterator over the captured ignoreRules; a null or empty list is skipped
			// because the ?.Count > 0 test is not true for null.
			IEnumerable<ralveto.Project.Props5.Search.SetRef> GetAllUniqueSearchSetsFromIgnoreRules()
			{
				foreach (var rule in ignoreRules)
				{
					if (rule.SearchSets?.Count > 0)
					{
						foreach (var ss in rule.SearchSets)
						{
							yield return ss;
						}
					}

					if (rule.SearchSetsB?.Count > 0)
					{
						foreach (var ss in rule.SearchSetsB)
						{
							yield return ss;
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the same bucketing as the automation search-set warning, feeding the ignore-rule
		/// texts.
		/// </summary>
		public static string GetIgnoreClashesSearchSetWarningCaption(IEnumerable<ralveto.Project.Props5.Search.SetRef> searchSets, bool isShortWarning)
		{
			if (searchSets == null)
			{
				return null;
			}

			List<string> missingSetsCaptions = null;
			List<string> nonSharedSetsCaptions = null;
			List<string> problematicSetsCaptions = null;

			foreach (var searchSet in searchSets)
			{
				var status = GetSearchsetStatus2(searchSet);
				switch (status)
				{
					case SearchsetSettingStatus2.NOT_FOUND:
						if (missingSetsCaptions == null)
						{
							missingSetsCaptions = new List<string>();
						}
						missingSetsCaptions.Add(EnvelopInQuotes(HelperV5.GetSearchSetName(searchSet)));
						break;

					case SearchsetSettingStatus2.NOT_SHARED:
						if (nonSharedSetsCaptions == null)
						{
							nonSharedSetsCaptions = new List<string>();
						}
						nonSharedSetsCaptions.Add(EnvelopInQuotes(HelperV5.GetSearchSetName(searchSet)));
						break;

					case SearchsetSettingStatus2.NOT_SET:
					case SearchsetSettingStatus2.RECURSIVE:
					case SearchsetSettingStatus2.LINK_TO_DELETED:
					case SearchsetSettingStatus2.LINK_TO_LOCAL:
						if (problematicSetsCaptions == null)
						{
							problematicSetsCaptions = new List<string>();
						}
						problematicSetsCaptions.Add(EnvelopInQuotes(HelperV5.GetSearchSetName(searchSet)));
						break;
				}
			}

			return GetIgnoreClashesSearchSetsWarningMessage(missingSetsCaptions, nonSharedSetsCaptions, problematicSetsCaptions, isShortWarning);
		}

		/// <summary>
		/// Follows the same layout rules as the automation search-set message, using the
		/// ignore-rule format strings and its own local shortener.
		/// </summary>
		private static string GetIgnoreClashesSearchSetsWarningMessage(List<string> missingSetsCaptions, List<string> nonSharedSetsCaptions, List<string> problematicSetsCaptions, bool isShortWarning)
		{
			bool missings = missingSetsCaptions != null && missingSetsCaptions.Count > 0;
			bool notShared = nonSharedSetsCaptions != null && nonSharedSetsCaptions.Count > 0;
			bool problematic = problematicSetsCaptions != null && problematicSetsCaptions.Count > 0;

			if (!missings && !notShared && !problematic)
			{
				return null;
			}

			// The merged not-shared names follow any existing problematic names on the single
			// problematic line.
			if (isShortWarning && notShared)
			{				
				// There is no 'short' caption of not shared error.
				if (!problematic)
				{
					problematicSetsCaptions = new List<string>();
					problematic = true;
				}
				problematicSetsCaptions.AddRange(nonSharedSetsCaptions);
				nonSharedSetsCaptions = null;
				notShared = false;
			}

			var sb = new StringBuilder();

			if (missings)
			{
				if (missingSetsCaptions.Count == 1)
				{
					sb.Append(string.Format(UserText.SearchSetIsMissing, missingSetsCaptions[0]));
				}
				else
				{
					string captions = getGenericShortCaptionForList(missingSetsCaptions, visibleNameCountSoftLimit:2);
					sb.Append(string.Format(UserText.XSearchSetIsMissing, missingSetsCaptions.Count, captions));
				}
			}

			if (notShared)
			{
				if (missings)
				{
					sb.AppendLine();
				}

				if (nonSharedSetsCaptions.Count == 1)
				{
					sb.Append(string.Format(UserText.IgnoreClashes_NotSharedSearchsetFormat, nonSharedSetsCaptions[0]));
				}
				else
				{
					string captions = ListUtil.FormString(nonSharedSetsCaptions);
					sb.Append(string.Format(UserText.IgnoreClashes_XNotSharedSearchsetsFormat, nonSharedSetsCaptions.Count, captions));
				}
			}

			if (problematic)
			{
				if (missings || notShared)
				{
					sb.AppendLine();
				}

				if (problematicSetsCaptions.Count == 1)
				{
					string format = isShortWarning
									? UserText.IgnoreClashes_ProblematicSearchsetFormat
									: UserText.IgnoreClashes_ProblematicSearchsetReferToPickerFormat;
					sb.Append(string.Format(format, problematicSetsCaptions[0]));
				}
				else
				{
					string format = isShortWarning
									? UserText.IgnoreClashes_XProblematicSearchsetsFormat
									: UserText.IgnoreClashes_XProblematicSearchsetsReferToPickerFormat;
					string captions = getGenericShortCaptionForList(problematicSetsCaptions, visibleNameCountSoftLimit:2);
					sb.Append(string.Format(format, problematicSetsCaptions.Count, captions));
				}
			}

			return sb.ToString();

			// Local copy of GetGenericShortCaptionForList that formats the overflow with
			// XAndYOthersFormat; the limit arithmetic is the same.
			string getGenericShortCaptionForList(IReadOnlyCollection<string> captions, int visibleNameCountSoftLimit)
			{
				if (captions == null)
				{
					return null;
				}

				int totalCount = captions.Count;
				int limit = visibleNameCountSoftLimit + 1;

				if (totalCount > limit)
				{
					string captionsPartial = ListUtil.FormString(captions.Take(visibleNameCountSoftLimit));
					return string.Format(UserText.XAndYOthersFormat, captionsPartial, totalCount - visibleNameCountSoftLimit);
				}
				else
				{
					string captionsFull = ListUtil.FormString(captions);
					return captionsFull;
				}
			}
		}

		#endregion

		#region Groundhog Automation (APP) user notices

		/// <summary>
		/// Looks up the template by GUID or name to get its display name, falling back to the
		/// stored AtName when the template is not found. Each non-OK status then maps to its own
		/// text with that name inserted.
		/// </summary>
		public static (bool hasWarning, string message) GetAppearenceTemplateWarning(SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance)
        {
			var at = HelperV5.FindAppearSetByGuidOrName(appearance.AtGUID, appearance.AtName);
			var name = (at != null) ? at.Name : appearance.AtName;
			var atState = GetAppearanceStatus(appearance);
			switch (atState)
			{
				case CDAppearanceTemplateStatus.NOT_FOUND:
					return (true, string.Format(UserText.ClashDetection_AT_NotFound, name));
				case CDAppearanceTemplateStatus.LINK_TO_MISSING_SEARCHSET:
					return (true, string.Format(UserText.ClashDetection_AT_LinkToMissingSearchSet, name));
				case CDAppearanceTemplateStatus.LINK_TO_RECURSIVE_SEARCHSET:
					return (true, string.Format(UserText.ClashDetection_AT_LinkToRecursiveSearchSet, name));
				case CDAppearanceTemplateStatus.LINK_TO_LOCAL_SEARCHSET:
					return (true, string.Format(UserText.ClashDetection_AT_LinkToLocalSearchSet, name));
				case CDAppearanceTemplateStatus.LOCAL:
					return (true, string.Format(UserText.ClashDetection_AT_IsLocal, name));
				case CDAppearanceTemplateStatus.OK:
					return (false, string.Empty);
				// All six enum members are handled above, so this only logs for an out-of-range
				// value, and no warning is reported.
				default:
					UnityEngine.Debug.LogError("Unhandled appearance status. Status: " + atState);
					return (false, string.Empty);
			}
		}

		/// <summary>
		/// Sync variant: every non-OK status gives one common message, so the cause is not
		/// distinguished.
		/// </summary>
		public static (bool hasWarning, string message) GetAppearenceTemplateWarning_CD_Sync(SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance)
		{
			var at = HelperV5.FindAppearSetByGuidOrName(appearance.AtGUID, appearance.AtName);
			var name = (at != null) ? at.Name : appearance.AtName;
			if (GetAppearanceStatus(appearance) != CDAppearanceTemplateStatus.OK)
			{
				return (true, string.Format(UserText.ClashDetection_AT_Broken_CommonMessage, name));
			}
			return (false, string.Empty);
		}

		/// <summary>
		/// Only appearances whose Type is 2 are inspected; any other Type reports OK without a
		/// lookup. A template that cannot be found is NOT_FOUND. A link status other than Ok maps
		/// to one of three link states, and a link status not listed in the inner switch falls
		/// through to OK. With the link Ok, a personal template in a non-local project is LOCAL.
		/// </summary>
		public static CDAppearanceTemplateStatus GetAppearanceStatus(SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance)
		{
			if (appearance.Type == 2)
			{
				var at = HelperV5.FindAppearSetByGuidOrName(appearance.AtGUID, appearance.AtName);
				if (at == null)
				{
					return CDAppearanceTemplateStatus.NOT_FOUND;
				}
				if (at.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok)
				{
					switch (at.LinkFoundStatus)
					{
						case ralveto.Project.Props5.Search.LinkFoundStatusEnum.Broken:
						case ralveto.Project.Props5.Search.LinkFoundStatusEnum.NotFound:
							return CDAppearanceTemplateStatus.LINK_TO_MISSING_SEARCHSET;
						case ralveto.Project.Props5.Search.LinkFoundStatusEnum.Recursive:
							return CDAppearanceTemplateStatus.LINK_TO_RECURSIVE_SEARCHSET;
						case ralveto.Project.Props5.Search.LinkFoundStatusEnum.SharedToPersonal:
							return CDAppearanceTemplateStatus.LINK_TO_LOCAL_SEARCHSET;
					}
				}
				else if (IsPersonalATOnCloudProject(at))
				{
					return CDAppearanceTemplateStatus.LOCAL;
				}
			}
			return CDAppearanceTemplateStatus.OK;
		}

		/// <summary>
		/// Same rule as IsPersonalSearchsetOnCloudProject, applied to appearance templates.
		/// </summary>
		private static bool IsPersonalATOnCloudProject(vim.AppearSet at)
		{
			return LoadedProject.Instance?.IsLocal == false
				&& at?.share == vim.AppearSet.ShareEnum.Personal;
		}

		#endregion

		#region Simple View user notices

		/// <summary>
		/// Checks only when the automation has its Stamp field set. An abbreviation that the Stamps
		/// singleton cannot resolve produces a warning with the abbreviation quoted.
		/// </summary>
		public static (bool hasWarning, string message) GetSimpleAutomationStampWarning(SClashesTestIssueAutomation automation)
		{
			if (automation.IsExist(SClashesTestIssueAutomation.Field.Stamp))
			{
				var stampAbbr = automation.Stamp;
				var stamp = LSingleton<Stamps>.Instance.GetStampByABR(automation.Stamp);
				if (stamp == null)
				{
					return (true, string.Format(UserText.ClashDetection_StampMissing, EnvelopInQuotes(stampAbbr)));
				}
			}

			return (false, string.Empty);
		}

		/// <summary>
		/// A null or empty assignee email produces no warning, because IsUserMissing returns false
		/// for it.
		/// </summary>
		public static (bool hasWarning, string message) GetSimpleAutomationAssigneeWarning(SClashesTestIssueAutomation automation)
		{
			var assignee = ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationAssigneeEmail(automation);
			if (IsUserMissing(assignee))
			{
				return (true, string.Format(UserText.ClashDetection_AssigneeMissing, EnvelopInQuotes(assignee)));
			}

			return (false, string.Empty);
		}

		public static (bool hasWarning, string message) GetSimpleAutomationWatchersWarning(SClashesTestIssueAutomation automation)
		{
			return GetWatchersWarning(ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationWatchersEmailsMerged(automation));
		}

		/// <summary>
		/// Counts the missing watchers, then walks them again to take at most two quoted names
		/// joined by ", ". When more than two are missing, the rest appear as a number. Example: 5
		/// missing give two names and 3; 2 missing use FewWatchersMissing with both names; 1
		/// missing gives one name. IsUserMissing runs for every email during the count and again
		/// during the second walk.
		/// </summary>
		public static (bool hasWarning, string message) GetWatchersWarning(List<string> watchersEmails)
		{
			if (watchersEmails != null)
			{
				int missingUsersCount = watchersEmails.Where((string userEmail) => IsUserMissing(userEmail)).Count();
				if (missingUsersCount > 0)
				{
					var missingUsersFirstTwo = watchersEmails.Where((string userEmail) => IsUserMissing(userEmail));
					string missingUsers2Names = "";
					int namesCount = 0;

					using (var en = missingUsersFirstTwo.GetEnumerator())
					{
						if (en.MoveNext())
						{
							namesCount++;
							missingUsers2Names = EnvelopInQuotes(en.Current);
						}

						if (en.MoveNext())
						{
							namesCount++;
							missingUsers2Names = missingUsers2Names + ", " + EnvelopInQuotes(en.Current);
						}
					}

					// Counts the missing watchers that are not named among the first two.
					if ((missingUsersCount - namesCount) > 0)
					{
						return (true, string.Format(UserText.ClashDetection_ManyWatchersMissing, missingUsers2Names, missingUsersCount - namesCount));
					}
					else
					{
						return (true, string.Format(UserText.ClashDetection_FewWatchersMissing, missingUsers2Names));
					}
				}
			}

			return (false, string.Empty);
		}

		#endregion

		#region Common checkers

		/// <summary>
		/// A null or empty email is never missing. Any other email is missing when the
		/// AccountController singleton finds no user for it.
		/// </summary>
		private static bool IsUserMissing(string userEmail)
		{
			return !string.IsNullOrEmpty(userEmail) && Singleton<services.AccountController>.Instance.FindUser(userEmail) == null;
		}

		#endregion

		#region User notice texts

		/// <summary>
		/// Null becomes an empty string without quotes, so a null name leaves a blank spot in the
		/// formatted text.
		/// </summary>
		private static string EnvelopInQuotes(string str)
		{
			if (str == null)
			{
				return string.Empty;
			}
			return '\"' + str + '\"';
		}

		/// <summary>
		/// The model name is colored by color; a null or empty color leaves it plain.
		/// </summary>
		public static string GetMsgUsingLevels(EntityIdNamed model, string color)
		{
			return FormatByColor(UserText.UsingLevelsFromModel, model.Name, color);
		}

		public static string GetMsgMissingLevel(EntityIdNamed model, string color = null)
		{
			return FormatByColor(UserText.LevelsModelIsMissing, model.Name, color);
		}

		/// <summary>
		/// A null or empty collection, or names that join to an empty string, give an empty string.
		/// Otherwise the format receives the count uncolored and the joined names colored.
		/// </summary>
		public static string GetMsgMissingGrids(IReadOnlyCollection<EntityIdNamed> missingGridModels, string color = null)
		{
			string allNames = (missingGridModels != null && missingGridModels.Count > 0) ? AllNames(missingGridModels) : string.Empty;

			if (string.IsNullOrEmpty(allNames))
			{
				return string.Empty;
			}

			return FormatByColor(
				UserText.GridsModelsAreMissing,
				(missingGridModels.Count.ToString(), null),
				(allNames, color));
		}

		/// <summary>
		/// One model uses the singular text with its name. More than one uses the plural text with
		/// an uncolored count and colored names. A null or empty collection gives an empty string.
		/// </summary>
		public static string GetMsgUsingGrids(IReadOnlyCollection<EntityIdNamed> gridModels, string color = null)
		{
			if (gridModels != null && gridModels.Count == 1)
			{
				string name = AllNames(gridModels);
				return FormatByColor(UserText.UsingGridsFromModel, name, color);
			}
			else if (gridModels != null && gridModels.Count > 1)
			{
				string names = AllNames(gridModels);
				return FormatByColor(UserText.UsingGridsFromModels, (gridModels.Count.ToString(), null), (names, color));
			}

			return string.Empty;
		}

		/// <summary>
		/// The display name is resolved by HelperV5 from the loaded set and the reference; callers
		/// pass a null set for NOT_FOUND.
		/// </summary>
		public static string GetMsgZonesSetIsMissing(MarkerSearchSet searchset, SetRef searchsetRef)
		{
			var name = HelperV5.TryGetSearchSetDisplayName(searchset, searchsetRef);
			return string.Format(UserText.ZonesSsetMissing, name);
		}

		/// <summary>
		/// Reads searchset.Name directly, so a loaded set is required; callers reach it only from
		/// the OK status, where one exists.
		/// </summary>
		public static string GetMsgZonesSetIsNotShared(vim.MarkerSearchSet searchset)
		{
			return string.Format(UserText.ZonesSsetIsNotShared, searchset.Name);
		}

		public static string GetMsgProblemWithASearchSet(MarkerSearchSet searchset, SetRef searchsetRef, string color)
		{
			return FormatByColor(UserText.SomeProblemWithASearchSet,
								 HelperV5.TryGetSearchSetDisplayName(searchset, searchsetRef),
								 color);
		}

		/// <summary>
		/// Also reads Name directly; reached only for the OK status with a loaded set.
		/// </summary>
		public static string GetMsgObjectsFoundBySearchset(MarkerSearchSet searchset, string color)
		{
			return FormatByColor(UserText.ObjectsFoundBySearchset,
								 searchset.Name,
								 color);
		}

		/// <summary>
		/// Colors the single value and inserts it as {0}.
		/// </summary>
		private static string FormatByColor(string formatString, string value, string color)
		{
			return string.Format(formatString, FormatByColor(value, color));
		}

		/// <summary>
		/// Colors each tuple on its own to fill {0} and {1}. A null color in a tuple leaves that
		/// value plain, which is how counts stay uncolored.
		/// </summary>
		private static string FormatByColor(string formatString, (string value, string color) config1, (string value, string color) config2)
		{
			return string.Format(formatString, FormatByColor(config1.value, config1.color), FormatByColor(config2.value, config2.color));
		}

		/// <summary>
		/// Wraps value in a rich-text color tag, inserting color after '#', so the color is given
		/// without a leading '#'. Example: value "A" with color "FF0000" gives
		/// &lt;color=#FF0000&gt;A&lt;/color&gt;. A null or empty color returns the value unchanged.
		/// </summary>
		public static string FormatByColor(string value, string color)
		{
			if (!string.IsNullOrEmpty(color))
			{
				return "<color=#" + color + ">" + value + "</color>";
			}
			else
			{
				return value;
			}
		}

		#endregion
	}
}
