/*
 * Holds the checkbox state for clearing a project's local data and turns it into
 * ClearCacheOptions. Four option flags can be set one by one. All is derived: it is recomputed as
 * the logical AND of the four after any of them changes. Each change of a flag or of All raises
 * OnChanged.
 */
using System;

using static amazon.lib.RevisionControl;

namespace Assets.Scripts.Menu.SidePanel
{
    internal sealed class ClearCacheOptionsModel
    {
        /// <summary>
        /// Sets the four flags but not All directly; All follows from their change handlers, so
        /// SetOptions(true) ends with All true.
        /// </summary>
        public void SetOptions(bool isActive)
        {
            this.ModelsIssuesDocuments.Value = isActive;
            this.CachedMetadata.Value = isActive;
            this.Export2NormeraSettings.Value = isActive;
            this.OfflineAvailabilitySettings.Value = isActive;
        }

        private void ValidateAllOption()
        {
            // Example: with ModelsIssuesDocuments on and the other three off, All becomes false.
            this.All.Value = this.ModelsIssuesDocuments.Value && this.CachedMetadata.Value
                                                              && this.Export2NormeraSettings.Value && this.OfflineAvailabilitySettings.Value;
        }

        public event Action OnChanged;

        private void FireOnChaned()
        {
            this.OnChanged?.Invoke();
        }

        public EventedProperty<bool> All = new EventedProperty<bool>(false);

        public EventedProperty<bool> ModelsIssuesDocuments = new EventedProperty<bool>(true);

        public EventedProperty<bool> OfflineAvailabilitySettings = new EventedProperty<bool>(false);

        public EventedProperty<bool> Export2NormeraSettings = new EventedProperty<bool>(false);

        public EventedProperty<bool> CachedMetadata = new EventedProperty<bool>(false);

        public ClearCacheOptionsModel()
        {
            // All has no recompute handler of its own, so setting it only raises OnChanged.
            this.All.OnChanged += vaule => { this.FireOnChaned(); };

            var op = new Action<bool>(
                vaule =>
                    {
                        this.ValidateAllOption();
                        this.FireOnChaned();
                    });

            this.ModelsIssuesDocuments.OnChanged += op;
            this.CachedMetadata.OnChanged += op;
            this.Export2NormeraSettings.OnChanged += op;
            this.OfflineAvailabilitySettings.OnChanged += op;
        }

        /// <summary>
        /// Restores the defaults: only ModelsIssuesDocuments is on, so All ends up false after the
        /// flag handlers recompute it.
        /// </summary>
        public void Reset()
        {
            this.All.Value = false;
            this.ModelsIssuesDocuments.Value = true;
            this.OfflineAvailabilitySettings.Value = false;
            this.Export2NormeraSettings.Value = false;
            this.CachedMetadata.Value = false;
        }

        public ClearCacheOptions Options
        {
            get
            {
                // Example with the defaults: Delete false, ClearDB false, KeepExportSettings true
                // (the inverse of its flag), ClearCDEsDB false, and ClearContent,
                // ClearCDEsContent, ClearMarkerssDB and ClearMarkesContent all true because they
                // follow the one ModelsIssuesDocuments flag.
                return new ClearCacheOptions()
                           {
                               // general properties
                               Delete = this.All.Value,
                               ClearDB = this.CachedMetadata.Value,
                               KeepExportSettings = !this.Export2NormeraSettings.Value,

                               // tightly coupled
                               ClearContent = this.ModelsIssuesDocuments.Value,

                               // catched data
                               ClearCDEsDB = this.OfflineAvailabilitySettings.Value,
                               ClearCDEsContent = this.ModelsIssuesDocuments.Value,
                               ClearMarkerssDB = this.ModelsIssuesDocuments.Value,
                               ClearMarkesContent = this.ModelsIssuesDocuments.Value
                           };
            }
        }
    }
}
