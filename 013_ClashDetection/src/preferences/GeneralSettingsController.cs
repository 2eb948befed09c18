/*
 * Drives the general preferences panel. Combo boxes and toggle buttons write straight into
 * SettingsService.Instance.CurrentSettings, and the panel then redraws itself from those settings
 * rather than from the clicks. Start wires each control to a setter and each relevant settings
 * change back to a handler or to FireRepaintRequest, then syncs the current selections once.
 * Redraws are deferred: change events only raise a flag, and Update redraws at most once per frame
 * and only while the panel is visible. A working-folder change is not applied here; it is queued
 * as a process on the progress screen.
 */
using System;
using UnityEngine;
using ui.common;
using static ralveto.Utils;
using Daltalia.Localization;
using iGUI;
using ui.screens;
using static ProjectOpener;
using UnityEngine.Events;
using settings;
using aux;
using @async;

namespace preferences
{
    /// <summary>
    /// The Area component is the panel's holder, and its enabled flag is what IsVisible toggles.
    /// </summary>
    [RequireComponent(typeof(Area))]
    public sealed class GeneralSettingsController : MonoBehaviour, PreferencePanelController.IView
    {
        [Header("General")]
        [SerializeField] private BrowseFolderController workinFolderController = default;
        [SerializeField] private ExpandableComboBox languagesComboBox = default;
        [SerializeField] private ExpandableComboBox uiScaleComboBox = default;
        [Space]
        [SerializeField] private ExpandableComboBox projectStartupModeComboBox = default;

        [Header("Spell checker")]
        [SerializeField] private ToggleButton spellCheckerElement = default;
        [SerializeField] private Area spellCheckerLanguageComboboxContainer = default;
        [SerializeField] private ExpandableComboBox spellCheckerLanguageCombobox = default;

        [Header("Additional options")]
        [SerializeField] private ToggleButton rtlSupportElement = default;
        [SerializeField] private ToggleButton autoUpdateElement = default;
        [SerializeField] private ToggleButton specifyLinksElement = default;

        private Area holder;
        /// <summary>
        /// Set by FireRepaintRequest and cleared by Update after Repaint. It stays set while the
        /// panel is hidden, so the redraw happens on the next visible frame.
        /// </summary>
        private bool doesNeedRepaint;

        private void Awake()
        {
            holder = GetComponent<Area>();
        }

        private void Start()
        {
            InitializeLanguageComboBox();

            languagesComboBox.Items.OnItemWasClicked += ChangeLanguageHandler;
            SettingsService.Instance.CurrentSettings.OnCurrentLanguageWasChanged += OnCurrentLanguageWasChangedHandler;
            // Each handler is also called once directly, so the controls match the stored settings
            // before any change event fires. UI scale and startup mode are synced the same way
            // below.
            OnCurrentLanguageWasChangedHandler(SettingsService.Instance.CurrentSettings.CurrentLanguage);

            workinFolderController.OnPathWasChanged += ChangeWorkingFolder;

            OnUIScaleWasChangedHandler(SettingsService.Instance.CurrentSettings.UIScale);
            SettingsService.Instance.CurrentSettings.OnUIScaleWasChanged += OnUIScaleWasChangedHandler;
            // Item ids double as UIScaleEnum values, so the id is cast straight to the enum.
            uiScaleComboBox.Items.OnItemWasClicked += (id) =>
            {
                SettingsService.Instance.CurrentSettings.UIScale = (UIScaleEnum)(int)id;
            };

            projectStartupModeComboBox.Items.OnItemWasClicked += (id) =>
            {
                SettingsService.Instance.CurrentSettings.StartupMode = (StartupMode)(int)id;
            };

            SettingsService.Instance.CurrentSettings.OnChangedStartupMode += OnProjectStartupModeChangedHandler;
            OnProjectStartupModeChangedHandler();

            // Each toggle flips the stored value rather than reading the button's state. The
            // button's look changes only in Repaint, after the change event below requests a
            // redraw.
            rtlSupportElement.clickCallback += (() => { SettingsService.Instance.CurrentSettings.IsRTLEnabled = !SettingsService.Instance.CurrentSettings.IsRTLEnabled; });

            autoUpdateElement.clickCallback += (() => { SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value = !SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value; });
            specifyLinksElement.clickCallback += (() => { SettingsService.Instance.CurrentSettings.SpecifyLinksEachTimeProjectOpens.Value = !SettingsService.Instance.CurrentSettings.SpecifyLinksEachTimeProjectOpens.Value; });

            spellCheckerElement.clickCallback += (() => { SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value = !SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value; });
            // Unlike the other combo boxes, which cast the id directly, this id goes through
            // EnumUtil.FromInt with None as the fallback value.
            spellCheckerLanguageCombobox.Items.OnItemWasClicked += (id) => { SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value = aux.EnumUtil.FromInt<SupportedLanguageEnum>((ulong)id, SupportedLanguageEnum.None); };

            SettingsService.Instance.CurrentSettings.OnIsRTLEnabledWasChanged += FireRepaintRequest;
            SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.OnChanged += (value) => FireRepaintRequest();
            SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.OnChanged += (value) => FireRepaintRequest();
            SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.OnChanged += (value) => FireRepaintRequest();
            SettingsService.Instance.CurrentSettings.SpecifyLinksEachTimeProjectOpens.OnChanged += (value) => FireRepaintRequest();

            // Forces the first redraw, so the toggles reflect the current settings even if no
            // change event ever fires.
            FireRepaintRequest();
        }

        public bool IsVisible
        {
            get { return iGUIHelper.IsVisible(holder); }
            set
            {
                // Assigning the same value again does nothing, so the folder path is not reloaded
                // on every assignment.
                if (holder.enabled == value) return;

                holder.enabled = value;
                // When the panel is shown, the path field is reset from GlobalConfig.WorkingFolder
                // through PathSilent.
                if (value) workinFolderController.PathSilent = GlobalConfig.WorkingFolder;
                FireRepaintRequest();
            }
        }

        private void Update()
        {
            // While the panel is hidden, pending repaint requests are kept, not dropped.
            if (IsVisible == false) return;
            // Several settings changes within one frame collapse into a single Repaint.
            if (doesNeedRepaint)
            {
                Repaint();
                doesNeedRepaint = false;
            }
        }


        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }

        private void Repaint()
        {
            workinFolderController.Refresh();

            // Throughout Repaint, helpPressed is the state for an enabled option and Normal is the
            // state for a disabled one.
            spellCheckerElement.CurrentState = SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value ? ToggleButton.State.helpPressed : ToggleButton.State.Normal;
            // With the spell checker off, the language combo box container is made passive rather
            // than hidden.
            spellCheckerLanguageComboboxContainer.Passive = !SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value;
            spellCheckerLanguageCombobox.Items.SelectedItem = (int)SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value;

            rtlSupportElement.CurrentState = SettingsService.Instance.CurrentSettings.IsRTLEnabled ? ToggleButton.State.helpPressed : ToggleButton.State.Normal;
            autoUpdateElement.CurrentState = SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value ? ToggleButton.State.helpPressed : ToggleButton.State.Normal;
            specifyLinksElement.CurrentState = SettingsService.Instance.CurrentSettings.SpecifyLinksEachTimeProjectOpens.Value ? ToggleButton.State.helpPressed : ToggleButton.State.Normal;
        }

        private void ChangeWorkingFolder()
        {
            // Runs on OnPathWasChanged. The new path is handed to a ChangeWorkingFolderProcess and
            // queued on the progress screen instead of being stored here.
            ChangeWorkingFolderProcess chageWorkingFolderProc = new ChangeWorkingFolderProcess(workinFolderController.Path);
            Singleton<ProgressScreenController>.Instance.QueueProcess(chageWorkingFolderProc);
        }

        private void InitializeLanguageComboBox()
        {
            // Walks every SupportedLanguageEnum value except None, and skips any language
            // LocalizationImpl does not return. The combo box item whose id matches the enum's
            // integer value gets the language's name as its title.
            foreach (SupportedLanguageEnum item in Enum.GetValues(typeof(SupportedLanguageEnum)))
            {
                if (item == SupportedLanguageEnum.None) continue;

                var language = LocalizationImpl.Instance.Language(item.ToString());
                if (language == null) continue;

                var component = languagesComboBox.Items.GetView((int)item);
                // A language with no combo box item is only logged, so the loop still labels the
                // rest.
                if (component == null) {
                    UnityEngine.Debug.LogWarning($"Can't find item for id: {item}");
                    continue;
                }
                component.Title = language.name;
            }
        }

        private void OnUIScaleWasChangedHandler(UIScaleEnum value)
        {
            uiScaleComboBox.Items.SelectedItem = (long)value;
        }

        private void OnCurrentLanguageWasChangedHandler(SupportedLanguageEnum value)
        {
            languagesComboBox.Items.SelectedItem = (int)value;
        }

        private void OnProjectStartupModeChangedHandler()
        {
            projectStartupModeComboBox.Items.SelectedItem = (int)SettingsService.Instance.CurrentSettings.StartupMode;
        }

        private void ChangeLanguageHandler(long id)
        {
            // An id of -1 is replaced by 10 before the cast, and any other id is cast as is; for
            // example, id 3 becomes (SupportedLanguageEnum)3.
            SettingsService.Instance.CurrentSettings.CurrentLanguage = (SupportedLanguageEnum)(id == -1 ? 10 : (int)id);
        }

    }
}
