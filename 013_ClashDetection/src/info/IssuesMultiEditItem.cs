using aux;
using static Markers2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace info {
    public class IssuesMultiEditItem : IMultiEditItem, IRespondToIssueProcoreTagsTeamsChanges, IRespondToIssueProcoreChangeRequest, IRespondToIssueTagsTeamChanges, IRespondToIssueFieldChange {
        public event Action OnApplied;

        /// <summary>
        /// Kept so that comment and read notifications can be forwarded to it.
        /// </summary>
        private IssueIdMultipleInfo idInfoItem;
        /// <summary>
        /// Kept outside infoFields, so it is viewed, refreshed and checked separately and never
        /// takes part in the common apply loop.
        /// </summary>
        private ProcoreAttachmentMultipleInfo procoreAttachmentField;
        /// <summary>
        /// The current selection; RefreshIssueList replaces a null list with an empty one.
        /// </summary>
        private List<MarkerComponent> savedLastIssueList = new List<MarkerComponent>();

        /// <summary>
        /// One holder per InfoFieldFilter value, created once and refreshed in place, so fields
        /// that captured a holder keep seeing the current selection.
        /// </summary>
        private Dictionary<info.InfoFieldFilter, info.IssuesHolder> filter2holder = new Dictionary<info.InfoFieldFilter, info.IssuesHolder>();
        /// <summary>
        /// Records the filter each field was built with, so ApplyCommonFieldsChanges can skip
        /// issues outside that filter.
        /// </summary>
        private Dictionary<info.IIssueMultipleInfoField, info.InfoFieldFilter> infoField2FilterType = new Dictionary<info.IIssueMultipleInfoField, info.InfoFieldFilter>();

        private List<info.IIssueMultipleInfoField> infoFields = new List<info.IIssueMultipleInfoField>();
        /// <summary>
        /// Receives HandleFieldChanged: every field registered through AddInfoField plus
        /// procoreAttachmentField.
        /// </summary>
        private List<IRespondToIssueFieldChange> issueChangeHandlers = new List<IRespondToIssueFieldChange>();

        public IssuesMultiEditItem(List<MarkerComponent> issuesList) {
            // Must run before any AddInfoField call, because AddInfoField indexes filter2holder
            // and would throw KeyNotFoundException on an empty dictionary.
            RefreshIssueList(filter2holder, issuesList);

            // Color and abbreviation are built on the STAMP_ISSUES holder, so they only see stamp
            // issues.
            info.StampInstanceColorMultipleEditableInfo colorField = AddInfoField((data) => new info.StampInstanceColorMultipleEditableInfo(data), info.InfoFieldFilter.STAMP_ISSUES);
            info.StampInstanceAbrMultipleEditableInfo abrField = AddInfoField((data) => new info.StampInstanceAbrMultipleEditableInfo(data), info.InfoFieldFilter.STAMP_ISSUES);

            idInfoItem = AddInfoField((data) => new info.IssueIdMultipleInfo(data));
            info.IssueTitleMultipleInfo titleField = AddInfoField((data) => new info.IssueTitleMultipleInfo(data));

            AddInfoField((data) => new info.IssueStatusMultipleInfo(data));
            info.IssuePriorityMultipleInfo priorityField = AddInfoField((data) => new info.IssuePriorityMultipleInfo(data));
            AddInfoField((data) => new info.IssueDeadlineMultipleInfo(data));
            info.IssueAssigneMultipleInfo assignField = AddInfoField((data) => new info.IssueAssigneMultipleInfo(data));
            AddInfoField((data) => new info.IssueReporterMultipleInfo(data));
            info.IssueIsPublicMultipleInfo isPublicField = AddInfoField((data) => new info.IssueIsPublicMultipleInfo(data));

            info.IssueSelectStampTemplateInfo bg = AddInfoField((data) => new info.IssueSelectStampTemplateInfo(data));

            info.IssueIAmWatchingMultipleInfo iamWatching = AddInfoField((data) => new info.IssueIAmWatchingMultipleInfo(data));
            info.IssueWatchersAddMultipleInfo addWatchers = AddInfoField((data) => new info.IssueWatchersAddMultipleInfo(data));
            info.IssueWatchersRemoveMultipleInfo removeWatchers = AddInfoField((data) => new info.IssueWatchersRemoveMultipleInfo(data));

            // A user picked in one watcher field is withdrawn from the conflicting ones; for
            // example, adding X in addWatchers removes X from removeWatchers.
            iamWatching.OnValueEdited += (val) => IamWatching_OnValueEdited(val, addWatchers, removeWatchers);
            addWatchers.OnValueEdited += (val) => AddWatchers_OnValueEdited(val, iamWatching, removeWatchers);
            removeWatchers.OnValueEdited += (val) => RemoveWatchers_OnValueEdited(val, iamWatching, addWatchers);

            info.IssueTagsAddMultipleInfo addTags = AddInfoField((data) => new info.IssueTagsAddMultipleInfo(data));
            info.IssueTagsRemoveMultipleInfo removeTags = AddInfoField((data) => new info.IssueTagsRemoveMultipleInfo(data));

            addTags.OnValueEdited += (val) => AddTags_OnValueEdited(val, removeTags);
            removeTags.OnValueEdited += (val) => RemoveTags_OnValueEdited(val, addTags);

            bg.OnStampSelected += (abr, colorType, template) =>
                SelectStampTemplate_StampSelectHandler(abr, colorType, template, colorField, abrField, titleField, priorityField, assignField, isPublicField, addTags, addWatchers);

            // Built only after the holders exist, on the ALL_ISSUES holder.
            procoreAttachmentField = new info.ProcoreAttachmentMultipleInfo(filter2holder[info.InfoFieldFilter.ALL_ISSUES]);
            issueChangeHandlers.Add(procoreAttachmentField);
        }

        public void RefreshIssueList(List<MarkerComponent> issuesList) {
            RefreshIssueList(filter2holder, issuesList);
        }

        private void RefreshIssueList(Dictionary<info.InfoFieldFilter, info.IssuesHolder> dict, List<MarkerComponent> issuesList) {
            savedLastIssueList = issuesList ?? new List<MarkerComponent>();

            // Example: for three selected issues of which one is a stamp, ALL_ISSUES holds all
            // three and STAMP_ISSUES holds one. ALL_ISSUES gets the saved list itself, and the
            // other filters get filtered copies.
            foreach (info.InfoFieldFilter filterType in aux.EnumUtil.GetValues<info.InfoFieldFilter>()) {
                List<MarkerComponent> filteredByTypeList;
                if (filterType == info.InfoFieldFilter.ALL_ISSUES) {
                    filteredByTypeList = savedLastIssueList;
                } else {
                    filteredByTypeList = new List<MarkerComponent>(
                        savedLastIssueList.FindAll(issue => FilterIssue(filterType, issue)));
                }

                // Existing holders are refreshed rather than replaced, because fields keep
                // references to them.
                if (dict.ContainsKey(filterType)) dict[filterType].Refresh(filteredByTypeList);
                else dict[filterType] = new info.IssuesHolder(filteredByTypeList);
            }
        }

        /// <summary>
        /// Builds the field on the holder for filterType (ALL_ISSUES by default), records that
        /// filter, and registers the field both for apply and for change notifications.
        /// </summary>
        private T AddInfoField<T>(Func<info.IssuesHolder, T> infoConstructor, info.InfoFieldFilter filterType = info.InfoFieldFilter.ALL_ISSUES)
            where T : info.IIssueMultipleInfoField, IRespondToIssueFieldChange {
            info.IssuesHolder relevantIssues = filter2holder[filterType];

            T infoField = infoConstructor(relevantIssues);
            infoField2FilterType[infoField] = filterType;
            infoFields.Add(infoField);
            issueChangeHandlers.Add(infoField);
            return infoField;
        }

        #region IMultiEditItem

        void IMultiEditItem.View(info.MarkerInfoGuiElements ge) {
            foreach (info.IIssueMultipleInfoField info in infoFields) {
                info.View(ge);
            }
            procoreAttachmentField.View(ge);
        }

        private bool FilterIssue(info.InfoFieldFilter issueFilterType, MarkerComponent issue) {
            // Every filter other than STAMP_ISSUES accepts any issue; STAMP_ISSUES accepts only
            // issues StampsHelper.IsStamp approves.
            return issueFilterType != info.InfoFieldFilter.STAMP_ISSUES || StampsHelper.IsStamp(issue.data);
        }

        void IMultiEditItem.RefreshFieldsAccessibility() {
            foreach (info.IIssueMultipleInfoField info in infoFields) {
                info.RefreshAccessibility();
            }
            procoreAttachmentField.RefreshAccessibility();
        }

        void IMultiEditItem.TryApply() {
            bool hasProcoreChanges = CheckHasProcoreChanges();
            if (hasProcoreChanges) {
                // A true value hands control to the elevate dialog and returns; common field
                // changes are then applied from the dialog's callbacks, not here.
                if (procoreAttachmentField.ChangedValue.Value) {
                    ShowBatchElevateDialogue();
                    return;
                } else {
                    // On false, only issues currently attached according to
                    // ProcoreHelper.IsProcore are detached, one after another before any field
                    // change.
                    foreach (MarkerComponent issue in savedLastIssueList) {
                        if (ProcoreHelper.IsProcore(issue.data)) {
                            ProcoreHelper.IssueAttachHelper.DetachFromProcore(issue);
                        }
                    }

                    Statistics.AddStat(vim.StatActionType.MarkersBatchDetachFromProcore);
                }
            }

            bool hasCommonFieldChanges = CheckHasCommonFieldChanges();
            if (hasCommonFieldChanges) {
                ApplyCommonFieldsChanges();
            }

            // The message is shown only when something was applied, but HandleAllChangesApplied
            // runs either way, so OnApplied is raised even with no changes.
            if (hasProcoreChanges || hasCommonFieldChanges) {
                ShowAppliedChanges();
            }

            HandleAllChangesApplied();
        }

        #endregion

        private bool CheckHasProcoreChanges() {
            // A null ChangedValue means the attachment field was not touched; a set value counts
            // only if some selected issue accepts it.
            return procoreAttachmentField.ChangedValue != null &&
                savedLastIssueList.Exists(issue => procoreAttachmentField.CanApplyChangesTo(issue));
        }

        private bool CheckHasCommonFieldChanges() {
            // A field counts only when it has changes and at least one selected issue can take
            // them.
            return infoFields.Exists(infoField => infoField.HasChanges() &&
                savedLastIssueList.Exists(issue => {
                    return infoField.CanApplyChangesTo(issue);
                }));
        }

        private void ShowBatchElevateDialogue() {
            BatchElevateToRFIPopup.Instance.Show(HandleBatchElevateChoice);
        }

        private void HandleBatchElevateChoice(BatchElevateToRFIPopup.Choice choice) {
            // Cancel does nothing, so OnApplied is not raised and nothing is applied.
            switch (choice) {
                case BatchElevateToRFIPopup.Choice.ElevateToNewRFI:
                    CreateNewRFIPopup.Instance.Show(GetSelectedMarkersList(), HandleCreateNewRFIPopupComplete);
                    break;
                case BatchElevateToRFIPopup.Choice.ElevateToExistingRFI:
                    ElevateToRFIPopup.Instance.Show(GetSelectedMarkersList(), HandleElevateToExistingRFIPopupComplete);
                    break;
                case BatchElevateToRFIPopup.Choice.DoNotElevateAndContinue:
                    HandleRFIChangesApplied();
                    break;
                case BatchElevateToRFIPopup.Choice.Cancel:
                    break;
            }
        }

        private List<vim.Marker> GetSelectedMarkersList() {
            return savedLastIssueList.ConvertAll(x => x.data);
        }

        /// <summary>
        /// On failure the choice dialog is shown again, so the user can pick another option or
        /// cancel.
        /// </summary>
        private void HandleCreateNewRFIPopupComplete(bool isSuccess) {
            if (isSuccess) {
                HandleRFIChangesApplied();

                Statistics.AddStat(vim.StatActionType.MarkerElevatedWhileBatchEdit);
            } else {
                ShowBatchElevateDialogue();
            }
        }

        private void HandleElevateToExistingRFIPopupComplete(bool isSuccess) {
            if (isSuccess) {
                HandleRFIChangesApplied();

                Statistics.AddStat(vim.StatActionType.MarkersBatchElevate);
            } else {
                ShowBatchElevateDialogue();
            }
        }

        /// <summary>
        /// Resumes TryApply after elevation or after skipping it; only the common fields remain,
        /// because the detach branch is not taken when attaching was requested.
        /// </summary>
        private void HandleRFIChangesApplied() {
            if (CheckHasCommonFieldChanges()) {
                ApplyCommonFieldsChanges();
                ShowAppliedChanges();
            }

            HandleAllChangesApplied();
        }

        private void HandleAllChangesApplied() {
            Statistics.AddStat(vim.StatActionType.IssueEdited);
            OnApplied();
        }

        private void ApplyCommonFieldsChanges() {
            // Uses the same test as CheckHasCommonFieldChanges, recomputed at apply time.
            List<info.IIssueMultipleInfoField> infoFieldsWithChanges = infoFields.FindAll(infoField => infoField.HasChanges() &&
                savedLastIssueList.Exists(issue => {
                    return infoField.CanApplyChangesTo(issue);
                }));
            // Fields write to the same issues, so sorting by applyOrder fixes which change lands
            // last, whatever order they were registered in.
            infoFieldsWithChanges.Sort((a, b) => a.applyOrder.CompareTo(b.applyOrder));

            // The issue loop is outside, so each issue gets all its field changes before a single
            // Change call commits it.
            foreach (MarkerComponent issue in savedLastIssueList) {
                foreach (info.IIssueMultipleInfoField infoField in infoFieldsWithChanges) {
                    info.InfoFieldFilter filterType = infoField2FilterType[infoField];
                    // Stamp-only fields skip non-stamp issues even though they apply to the batch.
                    if (FilterIssue(filterType, issue)) {
                        infoField.ApplyTo(issue);
                    }
                }

                // Runs for every selected issue, including issues no field applied to.
                vim.Marker.api.Change(issue.data, vim.SMarkerOperation.Src.Regular, false, false);
            }
        }

        private void ShowAppliedChanges() {
            // The message depends on whether the project is a cloud project and is formatted with
            // the number of selected issues.
            Trace.Information(string.Format(
                    LoadedProject.Instance.GetProjectReference().IsCloudProject()
                    ? aux.UserText.multiChangesAppliedCloud
                    : aux.UserText.multiChangesAppliedLocal,
                savedLastIssueList.Count));
        }

        public void HandleFieldChanged(List<Markers2.IssueChange> changes) {
            issueChangeHandlers.ForEach(handler => handler.HandleFieldChanged(changes));
        }

        public void HandleMarkerCommentsAdded(MarkerComponent marker) {
            // idInfoItem is set in the constructor, so this check only matters if a call arrives
            // before that.
            if (idInfoItem != null) {
                idInfoItem.HandleMarkerCommentsAdded(marker);
            }
        }

        public void HandleCommentsReaded(MarkerComponent comp) {
            if (idInfoItem != null) {
                idInfoItem.HandleCommentsReaded(comp);
            }
        }

        public void HandleMarkerReaded(MarkerComponent comp) {
            if (idInfoItem != null) {
                idInfoItem.HandleMarkerReaded(comp);
            }
        }
        /// <summary>
        /// These notifications need no response in batch editing.
        /// </summary>
        public void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker) {
        }

        public void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, amazon.lib.ResultInfo result) {
        }

        public void HandleTeamChanged() {
        }

        public void HandleTagsChanged() {
        }

        private void AddWatchers_OnValueEdited(List<UserSelectableData> usersToAdd, info.IssueIAmWatchingMultipleInfo iamWatching, info.IssueWatchersRemoveMultipleInfo removeWatchers) {
            // Emails are passed because the other fields withdraw users by email.
            List<string> emails = usersToAdd.ConvertAll(u => u.Email);
            iamWatching.HandleUserWantsToAddThemInOtherInfo(emails);
            removeWatchers.HandleUserWantsToAddThemInOtherInfo(emails);
        }

        private void RemoveWatchers_OnValueEdited(List<UserSelectableData> usersToRemove, info.IssueIAmWatchingMultipleInfo iamWatching, info.IssueWatchersAddMultipleInfo addWatchers) {
            List<string> emails = usersToRemove.ConvertAll(u => u.Email);
            iamWatching.HandleUserWantsToRemoveThemInOtherInfo(emails);
            addWatchers.HandleUserWantsToRemoveThemInOtherInfo(emails);
        }

        private void SelectStampTemplate_StampSelectHandler(
            string abr,
            markup.ColorTypeEnum? colorType,
            IssueTemplateData template,
            info.StampInstanceColorMultipleEditableInfo colorField,
            info.StampInstanceAbrMultipleEditableInfo abrField,
            info.IssueTitleMultipleInfo titleField,
            info.IssuePriorityMultipleInfo priorityField,
            info.IssueAssigneMultipleInfo assignField,
            info.IssueIsPublicMultipleInfo isPublicField,
            info.IssueTagsAddMultipleInfo addTagsField,
            info.IssueWatchersAddMultipleInfo addWatchersField
            ) {
            // Becomes false at the first refusal, and its value before that update decides the
            // separator: if Color and then Priority fail, sb gets the prefix, "Color", ", ",
            // "Priority". A field is named again for each issue that refuses it.
            bool canApplyChangesToAllFields = true;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(aux.UserText.CouldntFillTheFollowingFields);
            Func<MarkerComponent, string, Func<MarkerComponent, bool>, bool> canApplyChangesToAllFieldsChecker =
                (marker, fieldName, checker) => {
                    bool canApplyChangesToThisField = checker(marker);
                    if (!canApplyChangesToThisField) {
                        if (!canApplyChangesToAllFields) sb.Append(", ");
                        sb.Append(aux.UserText.GetLocalizedString(fieldName));
                    }

                    canApplyChangesToAllFields &= canApplyChangesToThisField;
                    return canApplyChangesToThisField;
                };

            // Each check is made per issue, but the setters set the batch field's value, so the
            // same value is set again for each issue that accepts it.
            savedLastIssueList.ForEach(marker => {
                if (colorType.HasValue) {
                    if (canApplyChangesToAllFieldsChecker(marker, "Color", colorField.CanApplyChangesTo)) {
                        RefNullable<markup.ColorTypeEnum> color = new RefNullable<markup.ColorTypeEnum>(colorType.Value);
                        colorField.SetColor(color);
                    }
                }

                // Abbreviation and assignee are set whether or not the template has a value; the
                // other fields only when it supplies one.
                if (canApplyChangesToAllFieldsChecker(marker, "Abbreviation", abrField.CanApplyChangesTo)) {
                    abrField.SetAbrFromStampTemplate(abr);
                }

                if (template.Priority != null) {
                    if (canApplyChangesToAllFieldsChecker(marker, "Priority", priorityField.CanApplyChangesTo)) {
                        priorityField.SetPriority(template.Priority);
                    }
                }

                if (canApplyChangesToAllFieldsChecker(marker, "Assignee", assignField.CanApplyChangesTo)) {
                    assignField.SetAssigne(UserSelectableData.GetByEmail(template.Assignee));
                }

                if (template.Watchers != null) {
                    if (canApplyChangesToAllFieldsChecker(marker, "Watchers", addWatchersField.CanApplyChangesTo)) {
                        List<UserSelectableData> watchers = new List<UserSelectableData>();
                        // Each template watcher email is mapped to a user entry through GetByEmail
                        // before being added.
                        template.Watchers.ForEach(watcher => watchers.Add(UserSelectableData.GetByEmail(watcher)));

                        addWatchersField.AddWatchers(watchers);
                    }
                }

                if (template.IsPublic != null) {
                    if (canApplyChangesToAllFieldsChecker(marker, "Public", isPublicField.CanApplyChangesTo)) {
                        isPublicField.SetIsPublic(template.IsPublic);
                    }
                }

                if (template.Tags != null) {
                    if (canApplyChangesToAllFieldsChecker(marker, "Tags", addTagsField.CanApplyChangesTo)) {
                        addTagsField.AddTags(template.Tags);
                    }
                }
            }
            );

            if (!canApplyChangesToAllFields) {
                // One warning after all issues are checked, listing every refused field.
                MessageBoxPopup.Instance.ShowWarning(sb.ToString());
            }
        }

        private void AddTags_OnValueEdited(List<string> tagsToAdd, info.IssueTagsRemoveMultipleInfo removeTagsnfo) {
            // Tags added on one side are withdrawn from the removal side.
            removeTagsnfo.HandleUserWantsToAddThemInOtherInfo(tagsToAdd);
        }

        private void RemoveTags_OnValueEdited(List<string> tagsToRemove, info.IssueTagsAddMultipleInfo addTagsInfo) {
            addTagsInfo.HandleUserWantsToRemoveThemInOtherInfo(tagsToRemove);
        }

        private void IamWatching_OnValueEdited(RefNullable<bool> value, info.IssueWatchersAddMultipleInfo addWatchers, info.IssueWatchersRemoveMultipleInfo removeWatchers) {
            // A null value means no choice was made. True withdraws the current user from
            // removeWatchers, and false withdraws them from addWatchers.
            if (value != null) {
                List<string> myEmail = new List<string>() { MarkersHelper.UserEmail };
                bool isWatchingValue = value.Value;
                if (isWatchingValue) {
                    removeWatchers.HandleUserWantsToAddThemInOtherInfo(myEmail);
                } else {
                    addWatchers.HandleUserWantsToRemoveThemInOtherInfo(myEmail);
                }
            }
        }
    }
}
