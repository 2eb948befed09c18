/*
 * Dropdowns for Procore organizations and projects, plus a wrapper that gives an organization a
 * display name.
 */
using static amazon.lib.Procore;
using ui.common;
using UnityEngine;

namespace integration.procore {
    public class OrganizationComboBox : ProcoreIntegrationComboBox<OrganizationWrapper> {
    }

    public class OrganizationWrapper : IGotName {
        public Company organization { get; private set; }
        private string dummyName;

        public OrganizationWrapper(Company organization) {
            this.organization = organization;
        }

        public OrganizationWrapper(string dummyName) {
            this.dummyName = dummyName;
        }

        /// <summary>
        /// When the organization's Id equals its default value, the placeholder name is shown
        /// instead of the organization name.
        /// </summary>
        public string nameStr => organization.Id == default ? dummyName : organization.Name;
    }
    
    public class ProjectComboBox : ProcoreIntegrationComboBox<ProjectWrapper> {
    }
    
    public class ProcoreIntegrationComboBox<DATA> : OneSelectToggleDropdownWithCanvas<DATA> where DATA : class, IGotName {
        [Header("Custom Settings")]
        [SerializeField] int maxVisibleElements = 6;

        public void Refresh(System.Collections.Generic.List<DATA> elements) {
            // A single entry is selected at index 0. Otherwise -1 leaves nothing selected, so the
            // user has to choose.
            if (elements.Count == 1) {
                base.Refresh(elements, maxVisibleElements, 0);
            }
            else {
                base.Refresh(elements, maxVisibleElements, -1);
            }
        }

        public void DeselectItem() {
            SelectByIndex(-1, true);
        }
    }

}
