/*
 * Edits the cache and offload settings on a preferences panel by binding toggle buttons, combo
 * boxes and numeric text fields to a CacheManagmentModel. Clicks and committed text are written
 * straight into the model's properties. The model stores them and raises OnChanged, which here
 * only sets a repaint flag. Update then copies the whole model back into every control, at most
 * once per frame, while the panel is visible. Start creates the model and wires the callbacks, and
 * the model reloads from storage each time the settings screen is entered.
 */
using System;
using application.logic;
using aux;
using UnityEngine;

namespace ui.screens
{
    [RequireComponent(typeof(common.Area))]
    public sealed class CacheManagmentController : MonoBehaviour, PreferencePanelController.IView
    {
        [SerializeField] common.ToggleButton offloadContentFromCacheElement;

        [Space]
        [SerializeField] common.ToggleButton downloadContentsOfClosedIssuesForFieldElement;
        [SerializeField] common.ComboBox cdeIssueFilterElement;
        [SerializeField] text.TextControl attachedDocumentsSizeElement;

        [Space]
        [SerializeField] common.ToggleButton offloadDocumentsThatAreGreaterThanElement;
        [SerializeField] text.TextControl fileSizeElement;

        [Space]
        [SerializeField] common.ToggleButton keepProjectTemporaryCacheSizeUnderElement;
        [SerializeField] text.TextControl cacheSizeElement;

        [Space]
        [SerializeField] common.ToggleButton offloadDocumentsByDateElement;
        [SerializeField] common.ComboBox removeByElement;
        [SerializeField] text.TextControl dateElement;

        private CacheManagmentModel _model;
        private common.Area holder;

        public bool IsVisible
        {
            get { return iGUIHelper.IsVisible( holder ); }
            // Assigning the current value does nothing; a real change also requests a repaint so
            // the controls match the model when next drawn.
            set
            {
                if( holder.enabled == value )
                    return;

                holder.enabled = value;

                FireRepaintRequest();
            }
        }

        private CacheManagmentModel Model
        {
            get { return _model; }
            // Moves the OnChanged subscription from the old model to the new one, so only the
            // current model can trigger repaints, then requests a repaint for the new values.
            // Assigning the same instance is a no-op.
            set
            {
                if( _model == value )
                    return;

                if( _model != null )
                    _model.OnChanged -= FireRepaintRequest;

                _model = value;

                if( _model != null )
                    _model.OnChanged += FireRepaintRequest;

                FireRepaintRequest();
            }
        }

        private void Subscribe()
        {
            offloadContentFromCacheElement.clickCallback += () =>
            {
                if( Model != null )
                {
                    // The second line sets the download flag to the opposite of the new offload
                    // flag, which keeps the two options exclusive. With offload on and download
                    // off, a click yields offload off and download on.
                    Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value = !Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value;
                    Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value = !Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value;
                }
            };

            downloadContentsOfClosedIssuesForFieldElement.clickCallback += () =>
            {
                if( Model != null )
                {
                    Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value = !Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value;
                    // Mirror of the offload handler: the offload flag always ends up as the
                    // opposite of the new download flag.
                    Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value = !Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value;
                }
            };

            cdeIssueFilterElement.Items.OnItemWasClicked += ( id ) =>
            {
                if( Model != null )
                {
                    // The clicked item id is cast to the issue-filter enum; EnumUtil.FromInt falls
                    // back to All for an id the enum has no value for.
                    Model.CDEIssueFilter.Value = EnumUtil.FromInt((int) id, vim.LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.All);
                }
            };

            Action<string> changeDocsSize = ( str ) =>
            {
                // Commits only when a model exists and the text parses as an int. int.TryParse
                // fails on an empty string or on a digit run beyond int range, such as
                // "99999999999". In that case nothing is written or repainted, so the field keeps
                // the typed text until some other change repaints it.
                int size = 0;
                if( Model != null && int.TryParse( str, out size ) )
                {
                    Model.AttachedDocumentsSize.Value = size;
                }
            };

            // changing value by keyboard (ENTER buton)
            attachedDocumentsSizeElement.enterKeyCallback += ( controll ) =>
            {
                changeDocsSize( controll.Title );
            };

            // changing value by moving focus from the field
            attachedDocumentsSizeElement.unFocusCallback += ( controll ) =>
            {
                changeDocsSize( controll.Title );
            };

            attachedDocumentsSizeElement.ShouldChangeValue += TypeHelper.ValidateDigits;


            offloadDocumentsThatAreGreaterThanElement.clickCallback += () =>
            {
                if( Model != null )
                {
                    Model.DoesNeedOffloadDocumentsThatAreGreaterThan.Value = !Model.DoesNeedOffloadDocumentsThatAreGreaterThan.Value;
                }
            };

            Action<string> changeFileSize = ( str ) =>
            {
                // Unlike the other numeric fields, a failed parse here requests a repaint. An
                // empty or out-of-range entry is then replaced by the model's current FileSize on
                // the next Update.
                int size = 0;
                if( Model != null && int.TryParse( str, out size ) )
                {
                    Model.FileSize.Value = size;
                }
                else
                {
                    FireRepaintRequest();
                }
            };

            fileSizeElement.enterKeyCallback += ( controll ) =>
            {
                changeFileSize( controll.Title );
            };

            fileSizeElement.unFocusCallback += ( controll ) =>
            {
                changeFileSize( controll.Title );
            };

            fileSizeElement.ShouldChangeValue += TypeHelper.ValidateDigits;

            keepProjectTemporaryCacheSizeUnderElement.clickCallback += () =>
            {
                if( Model != null )
                {
                    Model.DoesNeedKeepProjectTemporaryCacheSizeUnder.Value = !Model.DoesNeedKeepProjectTemporaryCacheSizeUnder.Value;
                }
            };

            Action<string> changeCacheSize = ( str ) =>
            {
                int size = 0;
                // Same rule as the attached documents size: text that does not parse leaves
                // CacheSize and the field untouched.
                if( Model != null && int.TryParse( str, out size ) )
                {
                    Model.CacheSize.Value = size;
                }
            };

            // changing value by keyboard (ENTER buton)
            cacheSizeElement.enterKeyCallback += ( controll ) =>
            {
                changeCacheSize( controll.Title );
            };

            // changing value by moving focus from the field
            cacheSizeElement.unFocusCallback += ( controll ) =>
            {
                changeCacheSize( controll.Title );
            };

            cacheSizeElement.ShouldChangeValue += TypeHelper.ValidateDigits;

            offloadDocumentsByDateElement.clickCallback += () =>
            {
                if( Model != null )
                {
                    Model.DoesNeedOffloadDocumentsByDate.Value = !Model.DoesNeedOffloadDocumentsByDate.Value;
                }
            };

            removeByElement.Items.OnItemWasClicked += ( id ) =>
            {
                if( Model != null )
                {
                    Model.RemoveByDate.Value = EnumUtil.FromInt((int) id, vim.LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum.Synced);
                }
            };

            Action<string> changeDate = ( str ) =>
            {
                int date = 0;
                // Same commit rule for the day count; there is no check beyond int parsing, so "0"
                // is stored as 0.
                if( Model != null && int.TryParse( str, out date ) )
                {
                    Model.Date.Value = date;
                }
            };

            // changing value by keyboard (ENTER buton)
            dateElement.enterKeyCallback += ( controll ) =>
            {
                changeDate( controll.Title );
            };

            // changing value by moving focus from the field
            dateElement.unFocusCallback += ( controll ) =>
            {
                changeDate( controll.Title );
            };

            dateElement.ShouldChangeValue += TypeHelper.ValidateDigits;
        }

        #region Unity events
        private void Awake()
        {
            // Fetched in Awake so that IsVisible, and therefore Update, can use holder before
            // Start runs; RequireComponent guarantees the Area is present.
            holder = GetComponent<common.Area>();
        }

        private void Start()
        {
            // The model's constructor reads the stored settings. Until this line runs Model is
            // null, which the callbacks and Repaint guard against, and Restore needs Start to have
            // run first.
            Model = new CacheManagmentModel();

            // Each time the settings screen becomes the current state, the model reloads from
            // storage; other transitions change nothing here.
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ( from, to ) =>
             {
                 if( to == ScreensEnum.MEASSAGE_BOX )
                     return;

                 if( to == ScreensEnum.SETTINGS_SCREEN )
                 {
                     Model.ReadSettings();
                 }
             };

            // The callbacks are attached after Model exists. The first repaint request makes
            // Update fill all controls once the panel is visible.
            Subscribe();
            FireRepaintRequest();
        }

        private bool doesNeedRepaint;
        private void Update()
        {
            // Requests made while hidden stay pending and are applied on the first visible frame.
            // Several changes in one frame, such as the two flags flipped by one toggle click,
            // collapse into a single Repaint.
            if( !IsVisible )
                return;

            if( doesNeedRepaint )
            {
                Repaint();
                doesNeedRepaint = false;
            }
        }
        #endregion

        /// <summary>
        /// Schedules reflecting model to GUI objects
        /// </summary>
        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }

        private void Repaint()
        {
            // Toggle state 1 means on and 0 means off. With no model, every toggle shows 0, both
            // combo boxes select item 0 and the text fields are emptied.
            offloadContentFromCacheElement.CurrentState = Model != null && Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value ? 1 : 0;

            downloadContentsOfClosedIssuesForFieldElement.CurrentState = Model != null && Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value ? 1 : 0;
            // The selected item is the enum's int value, the inverse of the cast in the click
            // handler.
            cdeIssueFilterElement.Items.SelectedItem = Model != null ? (int)Model.CDEIssueFilter.Value : 0;
            cdeIssueFilterElement.Repaint();
            attachedDocumentsSizeElement.Title = Model != null ? Model.AttachedDocumentsSize.Value.ToString() : string.Empty;

            offloadDocumentsThatAreGreaterThanElement.CurrentState = Model != null && Model.DoesNeedOffloadDocumentsThatAreGreaterThan.Value ? 1 : 0;
            fileSizeElement.Title = Model != null ? Model.FileSize.Value.ToString() : string.Empty;

            keepProjectTemporaryCacheSizeUnderElement.CurrentState = Model != null && Model.DoesNeedKeepProjectTemporaryCacheSizeUnder.Value ? 1 : 0;
            cacheSizeElement.Title = Model != null ? Model.CacheSize.Value.ToString() : string.Empty;

            offloadDocumentsByDateElement.CurrentState = Model != null && Model.DoesNeedOffloadDocumentsByDate.Value ? 1 : 0;
            removeByElement.Items.SelectedItem = Model != null ? (int)Model.RemoveByDate.Value : 0;
            removeByElement.Repaint();
            dateElement.Title = Model != null ? Model.Date.Value.ToString() : string.Empty;
        }

        public void Restore()
        {
            // The model restores its defaults, stores them and raises OnChanged, which in turn
            // schedules a repaint here.
            Model.Reset();
        }
    }
}
