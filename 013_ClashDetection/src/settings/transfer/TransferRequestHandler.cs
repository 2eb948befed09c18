/*
 * Sends a settings-transfer request for the chosen source and target projects and reflects its
 * progress and outcome in a LoaderView and in the context's transfer-message flag. RequestTransfer
 * clears any earlier attempt, builds one request per target from the options and each target's
 * rights, and passes HandleTransferRequestDone as the callback. That callback stores the responses
 * and the success flag and picks a success or error view. The loader's retry button resends the
 * stored options, cancel hides the panel and may raise OnRightsChangedDuringOperation, and success
 * raises OnSuccessConfirmed. SetContext must run before RequestTransfer, which uses the context
 * without a null check.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;

namespace settings.transfer
{
    public class TransferRequestHandler : MonoBehaviour, IToggleConsumer
    {
        [SerializeField] private LoaderView loaderView;

        public event System.Action OnRightsChangedDuringOperation;
        public event System.Action OnSuccessConfirmed;

        private TransferSettingsScreenContext context;
        
        private Options currentOptions;
        public bool IsSuccess { get; private set; }
        public List<amazon.lib.TransferSettings.Responce> Responces { get; private set; }


        /// <summary>
        /// Handlers are wired once here. Retry reads currentOptions at click time, so it resends
        /// whatever RequestTransfer last stored.
        /// </summary>
        void Start()
        {
            this.loaderView.SetHandlers(
                retryHandler:() =>
                {
                    RequestTransfer(this.currentOptions);
                },
                cancelHandler:OnLoadCanceled,
                successHandler:() =>
                {
                    if (OnSuccessConfirmed != null)
                        OnSuccessConfirmed();
                }
                );
        }

        /// <summary>
        /// Resets the panel and lowers the transfer flag, so a newly attached context starts with
        /// project picking and the close button enabled.
        /// </summary>
        public void SetContext(TransferSettingsScreenContext context)
        {
            this.context = context;
            loaderView.Hide();
            context.IN.isTransferLoadMessageVisible.Value = false;
        }

        public void RequestTransfer(Options options)
        {
            // Leftover responses, success flag or options from an earlier run are wiped first, so
            // a retry starts from the same state as a first attempt.
            if (Responces != null || IsSuccess || currentOptions != null)
            {
                Clear();
            }
            
            this.currentOptions = options;
            
            loaderView.ShowLoading();
            // While this flag is up, the context disables project picking and the close button; it
            // stays up until cancel, Clear or SetContext lowers it.
            context.IN.isTransferLoadMessageVisible.Value = true;
            
            var targetRequests = GetRequestsForTargets(options);

            amazon.lib.TransferSettings.RequestRequest(
                options.sourceProject.Reference,
                targetRequests,
                HandleTransferRequestDone);
        }

        /// <summary>
        /// Builds one request per target, addressed by the target's cloud UUID; an empty target
        /// list yields an empty request list. Conflict handling follows the user's global choices.
        /// replaceExistingValuesInGeneralConflicts true gives REPLACE, otherwise KEEP_BOTH, for
        /// dashboards, filter presets, reports, stamp templates, viewpoints, search sets and
        /// favorite property sets. setNewUserRoleOnConflict picks donor or receiver roles for
        /// members, and removeNonExistingUser chooses REMOVE or KEEP.
        /// </summary>
        public static List<amazon.lib.TransferSettings.Request> GetRequestsForTargets(Options options)
        {
            var requests = new List<amazon.lib.TransferSettings.Request>();
            
            foreach (var target in options.targetProjects)
            {
                string targetRemoteId = target.Uuid;
                var request = new amazon.lib.TransferSettings.Request { UUID = targetRemoteId };

                var generalConflict = options.replaceExistingValuesInGeneralConflicts ? 
                    amazon.lib.TransferSettings.Request.ConflictEnum.REPLACE : 
                    amazon.lib.TransferSettings.Request.ConflictEnum.KEEP_BOTH;
                request.DashboardsConflict = generalConflict;
                request.FilterPresetsConflict = generalConflict;
                request.ReportsConflict = generalConflict;
                request.StampsTemplatesConflict = generalConflict;
                request.MembersConflict = options.setNewUserRoleOnConflict ? 
                    amazon.lib.TransferSettings.Request.MembersConflictEnum.DONOR_ROLES : 
                    amazon.lib.TransferSettings.Request.MembersConflictEnum.RECEIVER_ROLES;
                request.MembersExist = options.removeNonExistingUser ? 
                    amazon.lib.TransferSettings.Request.MembersExistEnum.REMOVE : 
                    amazon.lib.TransferSettings.Request.MembersExistEnum.KEEP;
                
                // Each category's act depends per target on both the option checkbox and that
                // target's own rights, so two targets can receive different acts for the same
                // option.
                request.ClashSync = GetTransferAct(options, target, OptionType.ClashSyncSettings);
                request.Dashboards = GetTransferAct(options, target, OptionType.Dashboards);
                request.FilterPresets = GetTransferAct(options, target, OptionType.SharedIssueFilters);
                request.Members = GetTransferAct(options, target, OptionType.UsersAndPermissions);
                request.Reports = GetTransferAct(options, target, OptionType.Reports);
                request.StampsTemplates = GetTransferAct(options, target, OptionType.StampTemplates);
                request.Tags = GetTransferAct(options, target, OptionType.Tags);
                request.Viewpoints = GetTransferAct(options, target, OptionType.Viewpoints);
                request.ViewpointsConflict = generalConflict;
                request.SearchSets = GetTransferAct(options, target, OptionType.SharedSearchSets);
                request.SearchSetsConflict = generalConflict;
                request.CustomPropertySet = GetTransferAct(options, target, OptionType.CustomObjectProperties);
                // Custom property sets never replace on conflict (both are kept), whatever the user chose.
                request.CustomPropertySetConflict = amazon.lib.TransferSettings.Request.ConflictEnum.KEEP_BOTH;
                request.FavoritePropertySet = GetTransferAct(options, target, OptionType.SharedFavoriteProperties);
                request.FavoritePropertySetConflict = generalConflict;
                

                requests.Add(request);
            }

            return requests;
        }

        /// <summary>
        /// Once the checkbox is set and rights exist, the act comes only from the server's right
        /// for that category. A type without an accessor also yields NONE.
        /// </summary>
        private static amazon.lib.TransferSettings.Request.Act GetTransferAct(Options options, ProjectWrapper proj, OptionType type)
        {
            // Unchecked options and targets without loaded rights both map to NONE.
            if (!options.IsChecked(type) || proj.Rights == null)
            {
                return amazon.lib.TransferSettings.Request.Act.NONE;
            }
            var accessor = type.GetRightAccessor();
            if (accessor == null)
                return amazon.lib.TransferSettings.Request.Act.NONE;
            return accessor(proj.Rights).GetCorrespondingAct();
        }
        
        /// <summary>
        /// Lowers the transfer flag so picking and closing are enabled again.
        /// OnRightsChangedDuringOperation fires only for a failed run that returned at least one
        /// response. This includes the AccessDenied case, where the cancel button was relabelled to
        /// review updated options.
        /// </summary>
        private void OnLoadCanceled()
        {
            this.loaderView.Hide();
            context.IN.isTransferLoadMessageVisible.Value = false;
            
            if (!IsSuccess && Responces != null && Responces.Count > 0 && OnRightsChangedDuringOperation != null)
                OnRightsChangedDuringOperation();
        }

        /// <summary>
        /// Responses are stored whatever the outcome, because OnLoadCanceled inspects them later.
        /// Failures fall into four groups. Network failure and timeout share one message, and
        /// server failure and invalid operation share another. Access denied with responses hides
        /// retry and relabels cancel. Anything else, including access denied with no responses,
        /// shows the raw info and is logged.
        /// </summary>
        private void HandleTransferRequestDone(amazon.lib.ResultInfo result, List<amazon.lib.TransferSettings.Responce> responces)
        {
            Responces = responces;
            if (result.IsOk)
            {
                IsSuccess = true;
                loaderView.ShowSuccess();
            }
            else
            {
                IsSuccess = false;
                if (result.res == amazon.lib.Result.NetFailed ||
                    result.res == amazon.lib.Result.Timeout)
                {
                    
                    loaderView.ShowError(UserText.SettingsTransferFailedNetworkError);
                }
                else if (result.res == amazon.lib.Result.ServerFailed ||
                         result.res == amazon.lib.Result.InvalidServerOperation)
                {
                    loaderView.ShowError(UserText.SettingsTransferFailedServerError);
                }
                else if (result.res == amazon.lib.Result.AccessDenied &&
                    responces != null && responces.Count > 0)
                {
                    loaderView.ShowError(UserText.SettingsTransferFailedRightsChangedDuringOP, false, UserText.SettingsTransferReviewUpdatedOptions);
                }
                else
                {
                    loaderView.ShowError(UserText.UnknownError + ": " + result.info);
                    Debug.LogError("Settings transfer - unknown error: " + result.res + " - " + result.info);
                }
            }
        }

        /// <summary>
        /// Resets the view, the flag and the stored state. The context check lets Clear run before
        /// SetContext has been called.
        /// </summary>
        public void Clear()
        {
            loaderView.Hide();
            if (context != null)
                context.IN.isTransferLoadMessageVisible.Value = false;
            currentOptions = null;
            Responces = null;
            IsSuccess = false;
        }

        /// <summary>
        /// Input toggling treats this handler as active exactly when its loader panel is active.
        /// </summary>
        bool IToggleConsumer.IsActive => loaderView.IsActive;
        
        public void Consume(IReusableData inputData)
        {
            loaderView.Consume(inputData);
        }
        
        public void Fill(Input2Log log)
        {
            loaderView.Fill(log);
        }
    }
}
