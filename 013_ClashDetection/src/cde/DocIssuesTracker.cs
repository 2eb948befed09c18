/*
 * Keeps a map from each linked document to the issues that reference it, kept current from marker
 * events. Documents are keyed by provider and file id through CDEIdComparer. Add, change and
 * delete events all walk every issue's CDE links and skip links with no provider or file id. Each
 * batch raises OnWasChanged at most once, and only when some entry actually changed. A project
 * switch clears the map and, when a new project is loaded, rebuilds it from all current markers.
 */
using System;
using System.Collections.Generic;
using ralveto;
using vim;

namespace cde {
    using Marker = vim.Marker;

    /// <summary>
    /// Treats two ids as equal when provider and file id match with ordinal string comparison, so
    /// separately built CDEId values find the same dictionary entry.
    /// </summary>
    internal sealed class CDEIdComparer : IEqualityComparer<CDEId>
    {
        public static CDEIdComparer Instance => aux.LSingleton<CDEIdComparer>.Instance;

        public bool Equals(CDEId x, CDEId y)
        {
            return string.Equals(x.provider, y.provider)
                && string.Equals(x.fileId, y.fileId);
        }

        public int GetHashCode(CDEId id)
        {
            // Combines both field hashes with the usual 17/31 scheme; unchecked lets the
            // multiplication wrap on overflow instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + id.provider.GetHashCode();
                hash = hash * 31 + id.fileId.GetHashCode();
                return hash;
            }
        }
    }

    internal sealed class MarkerComponentComparer : IEqualityComparer<MarkerComponent> {

        public static MarkerComponentComparer Instance => aux.LSingleton<MarkerComponentComparer>.Instance;

        /// <summary>
        /// Two nulls are equal and one null is unequal. When both are set, equality comes down to
        /// GuidString.
        /// </summary>
        public bool Equals(MarkerComponent x, MarkerComponent y)
        {
            if (x == null && y == null) {
                return true;
            }
            if (x == null || y == null) {
                return false;
            }
            if (x.data == null && y.data != null) {
                return false;
            }
            return string.Equals(x.GuidString, y.GuidString);
        }

        /// <summary>
        /// Null components and components without data all hash to 0; otherwise the hash comes from
        /// data.GUID.
        /// </summary>
        public int GetHashCode(MarkerComponent component) {
            if (component == null || component.data == null) {
                return 0;
            }
            return component.data.GUID.GetHashCode();
        }
    }

    internal sealed class MarkerComparer : IEqualityComparer<Marker>
    {
        public static MarkerComparer Instance => aux.LSingleton<MarkerComparer>.Instance;

        /// <summary>
        /// Markers are equal when both are null, or when their GUIDs are equal.
        /// </summary>
        public bool Equals(Marker x, Marker y)
        {
            if (x==null && y==null) {
                return true;
            }
            if (x==null || y==null) {
                return false;
            }
            return x.GUID.Equals(y.GUID);
        }

        public int GetHashCode(Marker x)
        {
            if (x==null) {
                return 0;
            }
            return x.GUID.GetHashCode();
        }
    }

    // This class maintains up-to-date mapping of doc ids to the list of issues attached to that doc.
    // Each doc is defined by provider name and document id.
    // Each issue is MarkerComponent.
    public sealed class DocIssuesTracker
    {
        /// <summary>
        /// Lazily created shared instance. Initialize only touches it, which forces construction
        /// and therefore the event subscriptions.
        /// </summary>
        public static DocIssuesTracker Instance => aux.LSingleton<DocIssuesTracker>.Instance;

        public static DocIssuesTracker Initialize() => Instance;
        /// <summary>
        /// With a new project the map is reset and refilled; with no project it is only reset.
        /// Neither case raises OnWasChanged directly, though Fill can raise it through
        /// IssuesWereAdded.
        /// </summary>
        public DocIssuesTracker()
        {
            LoadedProject.OnProjectWasChanged += (Project from, Project to) => {
                if(to!=null) {
                    Reset();
                    Fill();
                } else {
                    Reset();
                }
            };
            
            aux.Singleton<Markers2>.Instance.OnMarkersAdded += IssuesWereAdded;
            aux.Singleton<Markers2>.Instance.OnMarkersChanged += IssuesWereChanged;
            aux.Singleton<Markers2>.Instance.OnMarkersDeleted += IssuesWereDeleted;
            // The initial fill picks up markers that already exist before the subscriptions above
            // start reporting changes.
            Fill();
        }

        /// <summary>
        /// The custom comparer makes lookups match on provider and file id values.
        /// </summary>
        public readonly IDictionary<CDEId, CDEData> Doc2Issues = new Dictionary<CDEId, CDEData>(CDEIdComparer.Instance);

        public event Action OnWasChanged;
        void FireOnWasChanged() { OnWasChanged?.Invoke(); }

        //=== Operations ==========================================================================================

        void Fill() {
            // Reuses the add path, so building the map from scratch follows the same filtering
            // rules as incremental additions.
            IssuesWereAdded(aux.Singleton<Markers2>.Instance.markers);
        }

        void Reset() {
            Doc2Issues.Clear();
        }

        // Boolean return indicates was container changed.
        bool Add(Marker.CDELink cde, MarkerComponent issue) {
            // The key is built from the link's provider and file id only. The link's Name is used
            // once, when the document's CDEData entry is first created.
            var cdeId = new CDEId {
                provider = cde.Provider,
                fileId = cde.FileId
            };
            CDEData docData;
            if(!Doc2Issues.TryGetValue(cdeId, out docData)) {
                docData = new CDEData(cde.Name);
                Doc2Issues.Add(cdeId, docData);
            }
            return docData.Add(issue);
        }

        // Boolean return indicates was container changed.
        // Called when issue is deleted.
        bool Remove(Marker.CDELink cde, MarkerComponent issue) {
            var cdeId = new CDEId {
                provider = cde.Provider,
                fileId = cde.FileId
            };
            CDEData docData;
            if(!Doc2Issues.TryGetValue(cdeId, out docData)) {
                return false;
            }
            bool wasChanged = docData.Remove(issue);
            // The document entry is dropped only when both its issues and markers collections are
            // empty.
            if (docData.issues.Count==0 && docData.markers.Count==0) {
                wasChanged |= Doc2Issues.Remove(cdeId);
            }
            return wasChanged;
        }

        // Boolean return indicates was container changed.
        // Called when issue's field is changed.
        bool Update(Marker.CDELink cde, MarkerComponent issue) {
            // Only the links the issue has now are visited. Entries under links the issue no
            // longer carries are not touched here.
            return Add(cde, issue);
        }

        void IssuesWereAdded(IEnumerable<MarkerComponent> issues) {
            if(issues==null) { return; }
            bool hasChanges = false;
            foreach(var issue in issues) {
                // Issues with no data or no link list add nothing.
                if(issue==null || issue.data==null || issue.data.cde_links==null || issue.data.cde_links.items==null) {
                    continue;
                }
                foreach(var cde in issue.data.cde_links.items) {
                    if(cde==null || string.IsNullOrEmpty(cde.Provider) || string.IsNullOrEmpty(cde.FileId)) {
                        continue;
                    }
                    // The |= operator keeps hasChanges true once any Add reports a change. For
                    // example, three links returning false, true, false give true, and one event
                    // is raised.
                    hasChanges |= Add(cde, issue);
                }
            }
            if(hasChanges) {
                FireOnWasChanged();
            }
        }

        void IssuesWereDeleted(IEnumerable<MarkerComponent> issues) {
            if (issues==null) { return; }
            bool hasChanges = false;
            foreach(var issue in issues) {
                if(issue==null || issue.data==null || issue.data.cde_links==null || issue.data.cde_links.items==null) {
                    continue;
                }
                foreach(var cde in issue.data.cde_links.items) {
                    if(cde==null || string.IsNullOrEmpty(cde.Provider) || string.IsNullOrEmpty(cde.FileId)) {
                        continue;
                    }
                    hasChanges |= Remove(cde, issue);
                }
            }
            if(hasChanges) {
                FireOnWasChanged();
            }
        }

        void IssuesWereChanged(IEnumerable<Markers2.IssueChange> changes, bool allIssuesPositionChanged) {
            if(changes==null) { return; }
            bool hasChanges = false;
            foreach(var change in changes) {
                // Changes that did not touch the CDE links field are skipped, so ordinary field
                // edits never reach the map.
                if(!change.fields.Has(Marker.Field.CDELinks)) {
                    continue;
                }
                var issue = change.issue;
                if(issue==null || issue.data==null || issue.data.cde_links==null || issue.data.cde_links.items==null) {
                    continue;
                }
                foreach(var cde in issue.data.cde_links.items) {
                    if(cde==null || string.IsNullOrEmpty(cde.Provider) || string.IsNullOrEmpty(cde.FileId)) {
                        continue;
                    }
                    hasChanges |= Update(cde, issue);
                }
            }
            if(hasChanges) {
                FireOnWasChanged();
            }
        }
        
    } // class
} // ns cde
