/*
 * Drives the Procore RFI field for one issue. It offers detach or attach depending on the issue's
 * current state and the user's rights. Attaching first logs in to Procore, then opens an edit step
 * with the elevate options. On return, it logs in again and opens either a new-RFI popup or an
 * existing-RFI popup. Attach requests, failures and Procore field changes for this issue update a
 * shown error message. After an elevate from this panel, the RFI URL is opened once the field
 * changes.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using ui.profile;

namespace info
{
    public class ProcoreAttachmentSingleInfo : IssueSingleEditableInfo<ProcoreInfoAttachment.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>, IRespondToIssueProcoreChangeRequest
    {
        /// <summary>
        /// Set when a login fails or an attach state change fails. Cleared when a request starts or
        /// the Procore field changes.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Set after a successful login from the attach button and cleared by the next Procore
        /// change for this issue.
        /// </summary>
        private bool isWaitingToOpenUrl;

        public ProcoreAttachmentSingleInfo(MarkerComponent issue) : base(issue, vim.Marker.Field.Procore, vim.Marker.OP.AttachIssueToProcore)
        {
        }

        protected override IClearableSetHandler<ProcoreInfoAttachment.RefreshData> Controller
        {
            get { return ge.procoreAttachmentFieldController; }
        }

        public void HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            if (MarkersHelper.HasChange(changes, this.issue, vim.Marker.Field.Procore))
            {
                // After an elevate started here, the first Procore change opens the issue's RFI
                // URL if there is one, then clears the flag either way.
                if (isWaitingToOpenUrl)
                {
                    string rfiUrl = ProcoreHelper.GetRFIUrl(this.issue.data);
                    if (!string.IsNullOrEmpty(rfiUrl))
                    {
                        aux.UnityHelpers.OpenURL(rfiUrl);
                    }

                    isWaitingToOpenUrl = false;
                }

                errorMessage = string.Empty;
                RefreshViewData();
            }
        }

        public void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker)
        {
            // GUID comparison drops events that belong to other issues.
            if (this.issue.data.GUID == marker.data.GUID)
            {
                errorMessage = string.Empty;
                RefreshViewData();
            }
        }

        public void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, ResultInfo result)
        {
            if (this.issue.data.GUID == marker.data.GUID)
            {
                errorMessage = result.UserInfo;
                RefreshViewData();
            }
        }

        protected override bool HasDataForController()
        {
            return ProcoreHelper.IsRFIIntegrationActive;
        }

        protected override ProcoreInfoAttachment.RefreshData GetViewData()
        {
            bool isAttached = ProcoreHelper.IsProcore(this.issue.data);
            // The button appears only with the rights for the action that applies: detach for an
            // attached issue, attach otherwise. Without those rights the handler stays null.
            bool isButtonVisible = isAttached ? ProcoreHelper.HasRightsToDetachIssueFromProcore(this.issue.data) : ProcoreHelper.HasRightsToAttachIssueToProcore(this.issue.data);
            Action handler = null;
            if (isButtonVisible)
            {
                if (isAttached)
                {
                    handler = OnDetachBtnClick;
                }
                else
                {
                    handler = OnAttachBtnClick;
                }
            }

            return new ProcoreInfoAttachment.RefreshData()
            {
                isAttached = isAttached,
                clickHandler = handler,
                isWaitingForChange = ProcoreHelper.IssueAttachHelper.IsWaitingForAttachStateChange(issue),
                errorMessage = errorMessage
            };
        }

        private void OnDetachBtnClick()
        {
            Action<bool> callback = delegate (bool isConfirmed)
            {
                if (isConfirmed)
                {
                    // The statistic is recorded and the detach is requested only after the user
                    // confirms.
                    Statistics.AddStat(vim.StatActionType.ISSUE_DETACH_RFI);
                    ProcoreHelper.IssueAttachHelper.DetachFromProcore(issue);
                }
            };
            MessageBoxPopup.Instance.ShowConfirmation(UserText.DetachFromProcoreWarning, UserText.Yes, UserText.No, callback);
        }

        private void OnAttachBtnClick()
        {
            IntegrationLoginWindow.Instance.LoginToProcore(OnLoginAttemptDone, false);
        }

        private void OnLoginAttemptDone(bool isLoggedIn)
        {
            if (isLoggedIn)
            {
                isWaitingToOpenUrl = true;
                // The flag is set before the edit starts, so the Procore change that follows a
                // successful elevate opens the RFI.
                HandleEdit();
            }
            else
            {
                errorMessage = ProcoreHelper.NotLoggedInText;
                RefreshViewData();
            }
        }

        protected override void OpenEdit(GUIMarkerEditBool.RefreshData editData)
        {
            ge.ShowProcoreElevateRFIOptions(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData));
        }

        protected override GUIMarkerEditBool.RefreshData GetEditData()
        {
            return new GUIMarkerEditBool.RefreshData()
            {
                caption = UserText.ElevateIssueToProcoreRFI,
                refvalue = null,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void ReturnFromEditHandler(RefNullable<bool> editedData)
        {
            // Null means no option was chosen, and the base handler processes it directly.
            if (editedData == null)
            {
                base.ReturnFromEditHandler(editedData);
                return;
            }

            Action<bool> callback = delegate (bool isConfirmed)
            {
                if (isConfirmed)
                {
                    ApplyChanges(editedData);
                    return;
                }

                base.ReturnFromEditHandler(null);
            };
            // Login is checked again before applying. If it fails, the base handler gets null, as
            // if nothing was chosen.
            IntegrationLoginWindow.Instance.LoginToProcore(callback, false);
        }

        protected override void ApplyChanges(RefNullable<bool> editedData)
        {
            if (editedData == null)
            {
                return;
            }

            // True opens the popup that creates a new RFI. False opens the popup that elevates to
            // an existing one.
            if (editedData.Value)
            {
                CreateNewRFIPopup.Instance.Show(issue.data, HandleCreatePopupComplete);
            }
            else
            {
                ElevateToRFIPopup.Instance.Show(issue.data, HandleElevatePopupComplete);
            }
        }

        private void HandleCreatePopupComplete(bool isSuccess)
        {
            // Only a successful result records the statistic and closes the edit info, so a failed
            // or cancelled popup leaves it open.
            if (isSuccess)
            {
                Statistics.AddStat(vim.StatActionType.ISSUE_CREATE_RFI);
                ge.CloseEditInfo();
            }
        }

        private void HandleElevatePopupComplete(bool isSuccess)
        {
            if (isSuccess)
            {
                Statistics.AddStat(vim.StatActionType.ISSUE_ELEVATE_RFI);
                ge.CloseEditInfo();
            }
        }
    }
}
