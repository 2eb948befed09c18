/*
 * Holds the cache-management settings as separate EventedProperty values and keeps them in step
 * with the LoadFullCahceAndGCSettings record stored through WorkingFolderDB. The constructor loads
 * the stored record first and only then attaches a handler to each property. That order means the
 * initial load neither writes back nor raises OnChanged. After that, any property change rebuilds
 * the whole record from the current values, writes it and raises OnChanged for the view.
 * ReadSettings and Reset use the same Apply step as the constructor.
 */
using System;
using aux;
using vim;
using ralveto;

namespace ui.screens
{
	internal sealed class CacheManagmentModel
	{
        /// <summary>
        /// Fires when any property has been changed
        /// </summary>
		public event Action OnChanged;


        #region Properties
        /// <summary>
        /// Editor of DoesNeedOffloadContentsOfClosedIissuesFromLocalCache
        /// </summary>
        public EventedProperty<bool> DoesNeedOffloadContentsOfClosedIissuesFromLocalCache = new EventedProperty<bool>(true);

        /// <summary>
        /// Editor of DoesNeedDownloadContentsOfClosedIssuesForField
        /// </summary>
        public EventedProperty<bool> DoesNeedDownloadContentsOfClosedIssuesForField = new EventedProperty<bool>(false);

        /// <summary>
        /// Editor for IssueFilterEnum
        /// </summary>
        public EventedProperty<LoadFullCahceAndGCSettings.CDE.IssueFilterEnum> CDEIssueFilter = new EventedProperty<LoadFullCahceAndGCSettings.CDE.IssueFilterEnum>(LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.All);

        /// <summary>
        /// Editor for AttachedDocumentsSize
        /// </summary>
        public EventedProperty<int> AttachedDocumentsSize = new EventedProperty<int>(20);

        /// <summary>
        /// Editor for DoesNeedOffloadDocumentsThatAreGreaterThan
        /// </summary>
        public EventedProperty<bool> DoesNeedOffloadDocumentsThatAreGreaterThan = new EventedProperty<bool>(true);

        /// <summary>
        /// Editor for FileSize
        /// </summary>
        public EventedProperty<int> FileSize = new EventedProperty<int>(100);

		/// <summary>
		/// Editor for DoesNeedKeepProjectTemporaryCacheSizeUnder
		/// </summary>
		public EventedProperty<bool> DoesNeedKeepProjectTemporaryCacheSizeUnder = new EventedProperty<bool>(true);

		/// <summary>
		/// Editor for CacheSize
		/// </summary>
		public EventedProperty<int> CacheSize = new EventedProperty<int>(500);

		/// <summary>
		/// Editor for DoesNeedOffloadDocumentsByDate
		/// </summary>
		public EventedProperty<bool> DoesNeedOffloadDocumentsByDate = new EventedProperty<bool>(false);

		/// <summary>
		/// Editor for RemoveByDate
		/// </summary>
		public EventedProperty<LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum> RemoveByDate = new EventedProperty<LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum>(LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum.Synced);

		/// <summary>
		/// Editor for Date
		/// </summary>
		public EventedProperty<int> Date = new EventedProperty<int>(14);
		#endregion


		public CacheManagmentModel()
		{
			// Must stay before the subscriptions below. If moved after them, each value applied
			// during loading would trigger a write of the record and an OnChanged.
			ReadSettings();

			DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.OnChanged += (bool value) => {
				FireOnChaned();
			};

			DoesNeedDownloadContentsOfClosedIssuesForField.OnChanged += (bool value) => {
				FireOnChaned();
			};

			CDEIssueFilter.OnChanged += (LoadFullCahceAndGCSettings.CDE.IssueFilterEnum value) => {
				FireOnChaned();
			};

			AttachedDocumentsSize.OnChanged += (int value) => {
				FireOnChaned();
			};

			DoesNeedOffloadDocumentsThatAreGreaterThan.OnChanged += (bool value) => {
				FireOnChaned();
			};

			FileSize.OnChanged += (int value) => {
				FireOnChaned();
			};

			DoesNeedKeepProjectTemporaryCacheSizeUnder.OnChanged += (bool value) => {
				FireOnChaned();
			};

			CacheSize.OnChanged += (int value) => {
				FireOnChaned();
			};

			DoesNeedOffloadDocumentsByDate.OnChanged += (bool value) => {
				FireOnChaned();
			};

			RemoveByDate.OnChanged += (LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum value) => {
				FireOnChaned();
			};

			Date.OnChanged += (int value) => {
				FireOnChaned();
			};
		}

		private void FireOnChaned()
		{
			// Writes before notifying, so listeners of OnChanged run after the write has been
			// attempted. A failed write is only logged, and OnChanged still fires.
			WriteSettings();
			OnChanged?.Invoke();
		}

        public void ReadSettings()
        {
            // Once the constructor has attached its handlers, each assignment in Apply that raises
            // a property's OnChanged also runs WriteSettings.
            LoadFullCahceAndGCSettings dbSettings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();

			Apply(dbSettings);
        }

		private void Apply(LoadFullCahceAndGCSettings dbSettings)
		{
			DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value = dbSettings.UnloadClosedIssuesContent;
			DoesNeedDownloadContentsOfClosedIssuesForField.Value = dbSettings.LoadClosedIssuesContent;

			// Stored enums are plain ints; EnumUtil.FromInt with All as fallback keeps a
			// stored number the enum does not have from reaching the combo box.
			CDEIssueFilter.Value = EnumUtil.FromInt( dbSettings.cde.IssueFilter, LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.All);
			// Numeric fields are copied as stored, with no range checks; only the two enum fields
			// pass through EnumUtil.FromInt.
			AttachedDocumentsSize.Value = dbSettings.cde.IssueMaxFileSizeMB;

			DoesNeedOffloadDocumentsThatAreGreaterThan.Value = dbSettings.cde.EnableMaxFileSize;
			FileSize.Value = dbSettings.cde.MaxFileSizeMB;

			DoesNeedKeepProjectTemporaryCacheSizeUnder.Value = dbSettings.cde.EnableMaxTempSize;
			CacheSize.Value = dbSettings.cde.MaxTempSizeMB;

			DoesNeedOffloadDocumentsByDate.Value = dbSettings.cde.EnableRemoveBySyncOpenDate;
			RemoveByDate.Value = EnumUtil.FromInt(dbSettings.cde.RemoveBySyncOpenDate, LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum.Synced);
			Date.Value = dbSettings.cde.RemoveBySyncOpenDateDays;
		}

		private LoadFullCahceAndGCSettings GetDbSetting()
		{
			// Starts from SetDefaults, so any field of the record that this model does not assign
			// carries its default value in the written copy.
			LoadFullCahceAndGCSettings dbSettings = new LoadFullCahceAndGCSettings();
			dbSettings.SetDefaults();

			dbSettings.UnloadClosedIssuesContent = DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value;
			dbSettings.LoadClosedIssuesContent = DoesNeedDownloadContentsOfClosedIssuesForField.Value;

			// Enums are stored as their int values, the inverse of the EnumUtil.FromInt conversion
			// in Apply.
			dbSettings.cde.IssueFilter = (int)CDEIssueFilter.Value;
			dbSettings.cde.IssueMaxFileSizeMB = AttachedDocumentsSize.Value;

			dbSettings.cde.EnableMaxFileSize = DoesNeedOffloadDocumentsThatAreGreaterThan.Value;
			dbSettings.cde.MaxFileSizeMB = FileSize.Value;

			dbSettings.cde.EnableMaxTempSize = DoesNeedKeepProjectTemporaryCacheSizeUnder.Value;
			dbSettings.cde.MaxTempSizeMB = CacheSize.Value;

			dbSettings.cde.EnableRemoveBySyncOpenDate = DoesNeedOffloadDocumentsByDate.Value;
			dbSettings.cde.RemoveBySyncOpenDate = (int)RemoveByDate.Value;
			dbSettings.cde.RemoveBySyncOpenDateDays = Date.Value;

			return dbSettings;
		}

		private void WriteSettings()
		{
			// GetDbSetting builds a fresh record on every call, so each write stores all eleven
			// model values together.
			var x = WorkingFolderDB.WriteLoadFullCahceAndGCSettings(GetDbSetting());

			// A failed write is reported through Trace.Error with a localized message and the
			// reason from SkipContextBase.GetReason. It is not thrown, and the in-memory values
			// keep the edit.
			if (!x.IsOk) {
				var reason = SkipContextBase.GetReason(x, string.Empty);
				Trace.Error(string.Format(aux.UserText.GetLocalizedString("Failed to write settings: {0}"), reason));
			}
		}

		public void Reset()
		{
			var settings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();

			// The stored record is given defaults before Apply. The closing FireOnChaned writes
			// and notifies once more, so the defaults are stored and the view refreshed even if no
			// property's own handler ran.
			settings.SetDefaults();
			Apply(settings);
			FireOnChaned();
		}
	}
}
