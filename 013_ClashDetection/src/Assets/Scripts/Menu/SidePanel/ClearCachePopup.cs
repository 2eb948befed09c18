/*
 * Modal popup that asks which local data of a project to delete and, on confirm, passes the chosen
 * ClearCacheOptions to the caller's handler. Show moves FeaturesController into the message-box
 * state, stores the handler and makes the popup visible, which resets the ClearCacheOptionsModel
 * to its defaults. Toggle clicks flip model flags. Model changes only set a repaint flag, which
 * Update acts on while the popup is visible. Yes or Return and No or Escape hide the popup, and
 * leaving the message-box state from elsewhere hides it too, while visible it takes all input
 * routed to it.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using static amazon.lib.RevisionControl;

using application.logic;
using aux;
using input2;

using ui.common;

using UnityEngine;

namespace Assets.Scripts.Menu.SidePanel
{
    public sealed class ClearCachePopup : MonoBehaviour, IToggleConsumer, IConsumer
    {
        public Area Holder
        {
            get
            {
                return this.holder;
            }
        }

        [Header("common"), SerializeField]
        private Area holder;

        [SerializeField]
        private Element yesElement;

        [SerializeField]
        private Element noElement;

        [Space, SerializeField]
        private Element messageElement;

        [Header("Options"), SerializeField]
        private ToggleButton allElement;

        [SerializeField]
        private ToggleButton modelsIssuesDocsElement;

        [SerializeField]
        private ToggleButton cachedMetadatatElement;

        [SerializeField]
        private ToggleButton export2EvvirelElement;

        [SerializeField]
        private ToggleButton offlineSettingElement;

        /// <summary>
        /// Set by any change that affects the view; Update repaints and clears it, but only while
        /// the popup is visible.
        /// </summary>
        private bool _doesNeedRepaint;

        /// <summary>
        /// Mirrors IsVisible for the registration made in Start.
        /// </summary>
        private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

        private ClearCacheOptionsModel _model;

        public bool IsVisible
        {
            get
            {
                // Visibility is the enabled flag of the holder Area.
                return this.holder.enabled;
            }
            set
            {
                if (this.IsVisible == value)
                {
                    return;
                }

                // Hiding while still in the message-box state returns FeaturesController to its
                // previous state; if the state has already moved on, nothing is reverted.
                if (value == false &&
                    Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX)
                {
                    Singleton<FeaturesController>.Instance.RevertState();
                }

                this.holder.enabled = value;
                this.VisibleProp.Value = this.IsVisible;

                if (this.IsVisible)
                {
                    // Every show starts from the default options, so choices from an earlier show
                    // are not kept.
                    this.Model?.Reset();
                    this.FireRepaintRequest();
                }
            }
        }

        private void FireRepaintRequest()
        {
            this._doesNeedRepaint = true;
        }

        private void Repaint()
        {
            var msg =
                UserText.GetLocalizedString(
                    "Select what you want to delete from this device for project\n\"{0}\".\n\nAll unsynced changes will be lost. Next time you open this project in Evvirel - model, issues and documents will be re-downloaded on demand. Settings are stored on device only and will be lost forever if deleted.");
            // The localized text has a {0} slot that is filled with the project title.
            this.messageElement.Title = string.Format(msg, this.ProjectTitle);

            // Each toggle shows 1 when its flag is on, and 0 when it is off or there is no model.
            this.allElement.CurrentState = this.Model != null && this.Model.All.Value ? 1 : 0;

            this.modelsIssuesDocsElement.CurrentState = this.Model != null && this.Model.ModelsIssuesDocuments.Value ? 1 : 0;
            this.cachedMetadatatElement.CurrentState = this.Model != null && this.Model.CachedMetadata.Value ? 1 : 0;
            this.export2EvvirelElement.CurrentState = this.Model != null && this.Model.Export2NormeraSettings.Value ? 1 : 0;
            this.offlineSettingElement.CurrentState = this.Model != null && this.Model.OfflineAvailabilitySettings.Value ? 1 : 0;
        }

        private string _projectTitle = string.Empty;

        public string ProjectTitle
        {
            get
            {
                return this._projectTitle;
            }
            private set
            {
                if (this._projectTitle == value)
                {
                    return;
                }

                this._projectTitle = value;
                this.FireRepaintRequest();
            }
        }

        private ClearCacheOptionsModel Model
        {
            get
            {
                return this._model;
            }
            set
            {
                if (this._model == value)
                {
                    return;
                }

                // Moves the repaint subscription from the old model to the new one, so only the
                // current model can request repaints.
                if (this._model != null)
                {
                    this._model.OnChanged -= this.FireRepaintRequest;
                }

                this._model = value;
                if (this._model != null)
                {
                    this._model.OnChanged += this.FireRepaintRequest;
                }

                this.FireRepaintRequest();
            }
        }

        private void Subscribe()
        {
            // The handlers read Model at click time, so they act on whichever model is current and
            // do nothing when it is null.
            this.allElement.clickCallback += () =>
                {
                    // Flips all four options together; example: with All false, every flag becomes
                    // true and All then turns true.
                    this.Model?.SetOptions(!this.Model.All.Value);
                };
            this.modelsIssuesDocsElement.clickCallback += () =>
                {
                    if (this.Model != null)
                    {
                        this.Model.ModelsIssuesDocuments.Value = !this.Model.ModelsIssuesDocuments.Value;
                    }
                };
            this.cachedMetadatatElement.clickCallback += () =>
                {
                    if (this.Model != null)
                    {
                        this.Model.CachedMetadata.Value = !this.Model.CachedMetadata.Value;
                    }
                };
            this.export2EvvirelElement.clickCallback += () =>
                {
                    if (this.Model != null)
                    {
                        this.Model.Export2NormeraSettings.Value = !this.Model.Export2NormeraSettings.Value;
                    }
                };
            this.offlineSettingElement.clickCallback += () =>
                {
                    if (this.Model != null)
                    {
                        this.Model.OfflineAvailabilitySettings.Value = !this.Model.OfflineAvailabilitySettings.Value;
                    }
                };
        }

        public static ClearCachePopup Instance
        {
            get
            {
                return Singleton<ClearCachePopup>.Instance;
            }
        }

        [SuppressMessage("ReSharper", "Unity.IncorrectMethodSignature")]
        private void Start()
        {
            // The confirm and cancel buttons route to the two decision handlers.
            this.yesElement.clickCallback += this.decisionHandler1;
            this.noElement.clickCallback += this.decisionHandler2;

            this.GetComponent<Area>().clickCallback += () => { };

            // Any state change away from the message box hides the popup.
            Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
                {
                    if (from != ScreensEnum.MEASSAGE_BOX)
                    {
                        return;
                    }

                    this.IsVisible = false;
                };

            // The hotkey triggers are built here, before any input can reach Consume.
            this.InitHotkeys();

            // Setting Model subscribes to its OnChanged and requests a repaint.
            this.Model = new ClearCacheOptionsModel();
            this.Subscribe();

            // Syncs the visibility mirror to the holder's initial state before registering it.
            this.VisibleProp.Value = this.IsVisible;

            iGUIHelper.RegisterIGUIMsg(this.VisibleProp, true, this);

            this.FireRepaintRequest();
        }

        public void Show(string projectTitle, System.Action<ClearCacheOptions> clearDataHandler)
        {
            // Goes on when the switch to the message-box state succeeds or that state is already
            // current; otherwise the request is dropped and nothing is shown.
            if (!Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.MEASSAGE_BOX) &&
                Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
            {
                return;
            }

            // Only the confirm reaction is set; it reads Model.Options at the moment Yes is
            // chosen, so it gets the toggles as the user left them.
            this.viewParams = new @async.InterruptionViewParams()
                                  {
                                      DecisionReaction1 = () =>
                                          {
                                              if (this.Model != null)
                                              {
                                                  clearDataHandler?.Invoke(this.Model.Options);
                                              }
                                          }
                                  };

            // The title is set before visibility, so the repaint that showing requests uses the
            // new title.
            this.ProjectTitle = projectTitle;
            this.IsVisible = true;
        }

        private @async.InterruptionViewParams viewParams;

        private void decisionHandler1()
        {
            // Hiding does not reset the model, so the handler invoked next still receives the
            // options the user picked.
            this.IsVisible = false;
            this.viewParams.DecisionReaction1?.Invoke();
        }

        private void decisionHandler2()
        {
            this.IsVisible = false;
            // Show never sets DecisionReaction2, so cancelling only hides the popup.
            this.viewParams.DecisionReaction2?.Invoke();
        }

        private void Update()
        {
            // Repaint requests made while hidden wait until the next show.
            if (!this.IsVisible) return;

            if (this._doesNeedRepaint)
            {
                this.Repaint();
                this._doesNeedRepaint = false;
            }
        }

        bool IToggleConsumer.IsActive
        {
            get
            {
                return this.IsVisible;
            }
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            // Matching hotkeys fire their elements, then all remaining input is marked consumed so
            // nothing behind the popup receives it.
            Strategy.Consume(inputData, this.triggers);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("Common Message Box");
            TriggerData.Fill(log, this.triggers, true);
        }

        private List<TriggerData> triggers;

        private void InitHotkeys()
        {
            // Return triggers the yes element and Escape the no element, the same paths as
            // clicking them.
            this.triggers = new List<TriggerData>();

            // enter: complete
            this.triggers.Add(this.GetTrigger_Ok());
            // [esc]: cancel
            this.triggers.Add(this.GetTrigger_Cancel());
        }

        private TriggerData GetTrigger_Ok()
        {
            return TriggerData.Generate(this.yesElement, new HotKeyConfig(KeyCode.Return));
        }

        private TriggerData GetTrigger_Cancel()
        {
            return TriggerData.Generate(this.noElement, new HotKeyConfig(KeyCode.Escape));
        }
    }
}
