/*
 * Drives the Procore attach field for a selection of several issues. It keeps a pending
 * elevate-or-detach choice and combines it with the issues' current attachment into one of five
 * states. GetViewData turns the state into button, hint and main captions, and checks that every
 * issue has the rights the offered action needs. Clicks move between states, and detaching passes
 * through a confirmation first. The view is rebuilt when the issue list updates or when a Procore
 * field of a selected issue changes.
 */
using System.Collections.Generic;
using System.Linq;
using aux;

namespace info
{
    public class ProcoreAttachmentMultipleInfo : GenericBaseInfo<ProcoreInfoMultiAttachment.RefreshData, IClearableSetHandler<ProcoreInfoMultiAttachment.RefreshData>>, IRespondToIssueFieldChange
    {
        private enum State
        {
            NoneElevated,
            AllElevated,
            Multiple,
            WillElevateAll,
            WillDetachAll
        }

        /// <summary>
        /// Null means no pending change. True means the selection is set to be elevated, and false
        /// means it is set to be detached.
        /// </summary>
        public RefNullable<bool> ChangedValue { get; private set; }
        private IssuesHolder issues;

        public ProcoreAttachmentMultipleInfo(IssuesHolder issues)
        {
            this.issues = issues;
            ChangedValue = null;

            issues.OnListUpdated += Issues_OnListUpdated;
            Init();
        }

        /// <summary>
        /// True only when a change is pending, differs from the issue's current Procore state, and
        /// the user holds the rights for that direction. For example, a pending true, an unattached
        /// issue and attach rights give true. The same issue already attached gives false.
        /// </summary>
        public bool CanApplyChangesTo(MarkerComponent issue)
        {
            return ChangedValue != null
                && ChangedValue.Value != ProcoreHelper.IsProcore(issue.data)
                && (
                    (ChangedValue.Value && ProcoreHelper.HasRightsToAttachIssueToProcore(issue.data))
                    || (!ChangedValue.Value && ProcoreHelper.HasRightsToDetachIssueFromProcore(issue.data))
                );
        }

        private void Issues_OnListUpdated()
        {
            RefreshViewData();
        }

        protected override ProcoreInfoMultiAttachment.RefreshData GetViewData()
        {
            State state = GetCurrentState();

            string btnCaption, hintCaption, mainCaption;
            bool isInteractable = true;

            switch (state)
            {
                case State.NoneElevated:
                    btnCaption = UserText.Elevate;
                    hintCaption = UserText.ElevateAllToSingleRFI;
                    mainCaption = UserText.NotElevated;

                    // Each issue must hold the attach rights, so one issue without them makes the
                    // button non-interactable. The detach states below use the same rule with
                    // detach rights.
                    isInteractable = issues.list.All(x => ProcoreHelper.HasRightsToAttachIssueToProcore(x.data));
                    break;
                case State.AllElevated:
                    btnCaption = UserText.Detach;
                    hintCaption = UserText.DetachIssueFromProcore;
                    mainCaption = UserText.ElevatedToRFI;
                    isInteractable = issues.list.All(x => ProcoreHelper.HasRightsToDetachIssueFromProcore(x.data));
                    break;
                case State.WillElevateAll:
                    btnCaption = UserText.Cancel;
                    hintCaption = UserText.CancelElevate;
                    mainCaption = UserText.ElevateAll;
                    break;
                case State.WillDetachAll:
                    btnCaption = UserText.Cancel;
                    hintCaption = UserText.CancelDetach;
                    mainCaption = UserText.DetachAll;
                    break;
                default: //Multiple
                    btnCaption = UserText.Detach;
                    hintCaption = UserText.DetachMultipleIssuesFromProcore;
                    mainCaption = UserText.Multiple;
                    isInteractable = issues.list.All(x => ProcoreHelper.HasRightsToDetachIssueFromProcore(x.data));
                    break;
            }

            // isSelected marks that a change is pending, which is the case in both "will" states.
            return new ProcoreInfoMultiAttachment.RefreshData()
            {
                isSelected = ChangedValue != null,
                isInteractable = isInteractable,
                ClickHandler = HandleClick,
                btnCaption = btnCaption,
                hintCaption = hintCaption,
                mainCaption = mainCaption
            };
        }

        private void HandleClick()
        {
            State currentState = GetCurrentState();
            switch (currentState)
            {
                case State.NoneElevated:
                    ChangedValue = new RefNullable<bool>(true);
                    break;
                case State.AllElevated:
                case State.Multiple:
                    // Detaching asks for confirmation first, and the warning uses the plural text
                    // when more than one issue is selected. The state only changes later in
                    // HandleDetachMultipleConfirmation, so the check below finds no change here.
                    Trace.Confirmation(issues.list.Count > 1 ? UserText.DetachFromProcoreWarningMultiple : UserText.DetachFromProcoreWarning, UserText.Yes, UserText.No, HandleDetachMultipleConfirmation);
                    break;
                case State.WillDetachAll:
                // Both pending states end up here, so a second click cancels the pending elevate
                // or detach.
                default:
                    ChangedValue = null;
                    break;
            }

            // Refreshes only when the click changed the state right away.
            if (GetCurrentState() != currentState)
            {
                RefreshViewData();
            }
        }

        private void HandleDetachMultipleConfirmation(bool isConfirmed)
        {
            // Declining leaves ChangedValue and the view unchanged.
            if (isConfirmed)
            {
                ChangedValue = new RefNullable<bool>(false);
                RefreshViewData();
            }
        }

        private State GetCurrentState()
        {
            RefNullable<bool> totalValue;
            bool isMultiple;
            GetCurrentValue(out totalValue, out isMultiple);

            // With nothing pending, a mixed selection gives Multiple, a shared unattached value
            // gives NoneElevated, and a shared attached value gives AllElevated. A pending false
            // gives WillDetachAll, and a pending true gives WillElevateAll.
            if (ChangedValue == null)
            {
                if (isMultiple)
                {
                    return State.Multiple;
                }
                else
                {
                    if (!totalValue.Value)
                    {
                        return State.NoneElevated;
                    }
                    else
                    {
                        return State.AllElevated;
                    }
                }
            }
            else
            {
                if (!ChangedValue.Value)
                {
                    return State.WillDetachAll;
                }
                else
                {
                    return State.WillElevateAll;
                }
            }
        }

        private void GetCurrentValue(out RefNullable<bool> totalValue, out bool isMultiple)
        {
            totalValue = null;

            // An empty list counts as multiple, so GetCurrentState returns Multiple and totalValue
            // stays null.
            if (issues.list.Count == 0)
            {
                isMultiple = true;
            }
            else
            {
                bool isValueTheSame = true;

                // A pending change overrides the issues' own values and counts as one shared
                // value.
                if (ChangedValue != null)
                {
                    totalValue = ChangedValue;
                }
                else
                {
                    RefNullable<bool> sameData;
                    isValueTheSame = IsSameFields(issues, out sameData);
                    if (isValueTheSame)
                    {
                        totalValue = sameData;
                    }
                }

                isMultiple = !isValueTheSame;
            }

            if (isMultiple)
            {
                totalValue = null;
            }
        }

        private bool IsSameFields(IssuesHolder issues, out RefNullable<bool>  sameData)
        {
            sameData = null;

            bool isSameFields;
            // Compares across issues whether each has procore data. The out value from ListUtil
            // becomes sameData, which GetCurrentState reads as the shared attached flag.
            bool val = aux.ListUtil.IsSameFields(issues.list, (s) => s.data.procore != null, (val1, val2) => val1 == val2, out isSameFields);
            if (val)
            {
                sameData = new RefNullable<bool>(isSameFields);
            }

            return val;
        }

        protected override IClearableSetHandler<ProcoreInfoMultiAttachment.RefreshData> Controller
        {
            get { return ge.procoreMultiAttachmentFieldController; }
        }

        /// <summary>
        /// With no issues selected, the controller gets no data.
        /// </summary>
        protected override bool HasDataForController()
        {
            return issues.list.Count != 0;
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            // Only changes to the Procore field of issues in this selection trigger a refresh.
            if (MarkersHelper.HasChange(changes, issues.list, vim.Marker.Field.Procore))
            {
                RefreshViewData();
            }
        }
    }
}
