/*
 * Holds the user's current transfer choices: the source project, the target projects, a set of
 * checked option types, and flags for resolving conflicts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace settings.transfer
{
	public class Options
	{
	    public ProjectWrapper sourceProject { get; private set; }
        public List<ProjectWrapper> targetProjects { get; private set; }

        /// <summary>
        /// A HashSet, so checking an option twice has no extra effect and CheckedOptionCount counts
        /// each type once.
        /// </summary>
        HashSet<OptionType> selectedOptionTypes;

        public bool replaceExistingValuesInGeneralConflicts = true;
        public bool setNewUserRoleOnConflict = false;
        public bool removeNonExistingUser = false;
        
        public int CheckedOptionCount
        {
            get
            {
                return selectedOptionTypes.Count; 
            }
        }

		/// <summary>
		/// When defaultCheckValue is true, all eleven option types start checked; when it is false,
		/// none are checked.
		/// </summary>
		public Options (bool defaultCheckValue)
		{
             selectedOptionTypes = new HashSet<OptionType>();
             targetProjects = new List<ProjectWrapper>();

            if (defaultCheckValue == true)
            {
                selectedOptionTypes.Add(OptionType.Tags);
                selectedOptionTypes.Add(OptionType.ClashSyncSettings);
                selectedOptionTypes.Add(OptionType.Reports);
                selectedOptionTypes.Add(OptionType.SharedIssueFilters);
                selectedOptionTypes.Add(OptionType.StampTemplates);
                selectedOptionTypes.Add(OptionType.Dashboards);
                selectedOptionTypes.Add(OptionType.UsersAndPermissions);
                selectedOptionTypes.Add(OptionType.CustomObjectProperties);
                selectedOptionTypes.Add(OptionType.SharedFavoriteProperties);
                selectedOptionTypes.Add(OptionType.SharedSearchSets);
                selectedOptionTypes.Add(OptionType.Viewpoints);

            }
		}


        /// <summary>
        /// A null argument becomes an empty list, so targetProjects is never null and Count checks
        /// elsewhere are safe. A non-null list is stored by reference.
        /// </summary>
        public void SetTargetProjects(List<ProjectWrapper> projects)
        {
            if (projects == null)
                projects = new List<ProjectWrapper>();

            targetProjects = projects;
        }

        public void SetSourceProject(ProjectWrapper project)
        {
            sourceProject = project;
        }



	    /// <summary>
	    /// Unchecking a type that is not selected does nothing.
	    /// </summary>
	    public void SetOption(OptionType type, bool value)
        {
            if(value)
                selectedOptionTypes.Add(type);
            else
                selectedOptionTypes.Remove(type);
        }

        public void DeselectAll()
        {
            selectedOptionTypes.Clear();
        }

        public bool IsChecked(OptionType type)
        {
            return selectedOptionTypes.Contains(type);
        }

        public bool AnyChecked()
        {
            return selectedOptionTypes.Any();
        }
	}
}
