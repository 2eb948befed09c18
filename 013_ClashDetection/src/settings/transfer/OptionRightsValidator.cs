/*
 * Sorts target projects, per option type, into transferable, restricted, and limited lists
 * according to the rights each target reports. The validator holds one result object for each of
 * eleven option types, created once in its constructor. ValidateOptions empties and refills every
 * result from the current Options. A target may appear in both the limited and the transferable
 * lists.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;

namespace settings.transfer
{
    public class OptionRightsValidationResult
    {
        public OptionType type { get; private set; }

        public List<ProjectWrapper> transferableTargetProjects { get; private set; }
        public List<ProjectWrapper> restrictedTargetProjects { get; private set; }
        public List<ProjectWrapper> limitedTargetProjects { get; private set; }

        public OptionRightsValidationResult(OptionType type)
        {
            this.type = type;
            transferableTargetProjects = new List<ProjectWrapper>();
            restrictedTargetProjects = new List<ProjectWrapper>();
            limitedTargetProjects = new List<ProjectWrapper>();
        }
    }

    

    public class OptionRightsValidator
    {
        /// <summary>
        /// Keyed by option type; the same result objects are reused across validations, so
        /// references to them stay valid.
        /// </summary>
        public Dictionary<OptionType, OptionRightsValidationResult> results { get; private set; }

        public OptionRightsValidator()
        {
            results = new Dictionary<OptionType, OptionRightsValidationResult>();

            CreateResultHolder(OptionType.Tags);
            CreateResultHolder(OptionType.ClashSyncSettings);
            CreateResultHolder(OptionType.Reports);
            CreateResultHolder(OptionType.SharedIssueFilters);
            CreateResultHolder(OptionType.StampTemplates);
            CreateResultHolder(OptionType.Dashboards);
            CreateResultHolder(OptionType.UsersAndPermissions);
            CreateResultHolder(OptionType.CustomObjectProperties);
            CreateResultHolder(OptionType.SharedSearchSets);
            CreateResultHolder(OptionType.SharedFavoriteProperties);
            CreateResultHolder(OptionType.Viewpoints);


        }

        /// <summary>
        /// Validates every option type, whether or not it is checked in the options.
        /// </summary>
        public void ValidateOptions(Options currentOptions)
        {
            foreach(var kvp in results)
            {
                var result = kvp.Value;
                ClearResultHolder(result);
                var rightAccessor = result.type.GetRightAccessor();
                // GetRightAccessor may yield null, and ValidateOption then marks all targets as
                // restricted.
                ValidateOption(rightAccessor, currentOptions.sourceProject, currentOptions.targetProjects, result);
            }
        }

        void ValidateOption(Func<TransferSettings.Responce, TransferSettings.Responce.Right> rightAccessor, ProjectWrapper sourceProject, List<ProjectWrapper> targetProjects, OptionRightsValidationResult result)
        {
            // With no source or no accessor, every target is restricted. With zero targets,
            // nothing is added, and all three lists stay empty.
            if(sourceProject == null || targetProjects.Count == 0 || rightAccessor == null)
            {
                result.restrictedTargetProjects.AddRange(targetProjects);
                return;
            }

            foreach (var target in targetProjects)
            {
                // A target without loaded rights counts as restricted.
                if(target.Rights == null)
                {
                    result.restrictedTargetProjects.Add(target);
                    continue;
                }

                var right = rightAccessor(target.Rights);

                if(right == TransferSettings.Responce.Right.DENY)
                {
                    result.restrictedTargetProjects.Add(target);
                    continue;
                }
                else if(right == TransferSettings.Responce.Right.ALLOW_ONLY_YOURS || right == TransferSettings.Responce.Right.ALLOW_ONLY_PUBLIC)
                {
                    result.limitedTargetProjects.Add(target);
                }

                result.transferableTargetProjects.Add(target);
            }
        }	


        void CreateResultHolder(OptionType type)
        {
            results.Add(type, new OptionRightsValidationResult(type));
        }

        void ClearResultHolder(OptionRightsValidationResult result)
        {
            result.transferableTargetProjects.Clear();
            result.restrictedTargetProjects.Clear();
            result.limitedTargetProjects.Clear();
        }
    }
}
