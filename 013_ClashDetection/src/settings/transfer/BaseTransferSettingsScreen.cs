/*
 * Base screen for transferring settings from one source project to target projects. Start binds
 * the observable flags in context.OUT to the visibility and interactivity of the picker and
 * buttons. It also subscribes to events from the options picker and the transfer request handler,
 * and sets Return and Escape as hotkeys for the action and close buttons. Enter starts a new
 * selection with nothing checked, shares the same context object with the picker and handler, and
 * makes this screen the current feature state. Input is passed first to the child consumers and
 * then to this screen's own hotkey triggers.
 */
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using application;
using application.logic;
using aux;
using settings;
using ui;
using ui5;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ralveto;
using input2;
using input2.tools;

namespace settings.transfer
{
    public abstract class BaseTransferSettingsScreen : Screen5, IToggleConsumer
    {
        [Header("Base")]
        [SerializeField] private OptionsPicker optionsPicker;
        [SerializeField] private TransferRequestHandler transferRequestHandler;

        protected TransferSettingsScreenContext context = new TransferSettingsScreenContext();

        protected ScreensEnum thisScreenEnum;
        protected TransferOperation thisOperation;

        protected abstract Button CloseButton { get; }
        protected abstract Button ActionButton { get; }

        protected ConsumersQueueAll childInputConsumers;

        protected Options options;


        private List<TriggerData> triggers;


        protected abstract string LogName { get; }

        protected abstract void HandleUserCanceledLoadingRights();


        protected override void Awake()
        {
            base.Awake();
            // Set after base.Awake(), so the value assigned here is the one that remains.
            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            // Each OUT flag drives one UI property through its registered handler, so subclasses
            // change the UI by setting context values, not by touching the widgets directly.
            context.OUT.actionButtonVisible.SetHandlerAndRefresh(delegate (bool value)
            {
                ActionButton.gameObject.SetActive(value);
            });

            context.OUT.optionsVisible.SetHandlerAndRefresh(delegate (bool value)
            {
                optionsPicker.gameObject.SetActive(value);
            });

            context.OUT.optionsInteractable.SetHandlerAndRefresh(delegate (bool value)
            {
                optionsPicker.canvasGroup.interactable = value;
            });

            context.OUT.actionButtonInteractable.SetHandlerAndRefresh(delegate (bool value)
            {
                ActionButton.interactable = value;
            });

            context.OUT.closeButtonInteractable.SetHandlerAndRefresh(delegate (bool value)
            {
                CloseButton.interactable = value;
            });

            CloseButton.onClick.AddListener(Close);
            ActionButton.onClick.AddListener(HandleActionButtonClick);

            optionsPicker.OnSelectionStateChanged += HandleSelectedOptionsChanged;
            optionsPicker.OnUserCanceledLoadingRights += HandleUserCanceledLoadingRights;

            transferRequestHandler.OnRightsChangedDuringOperation += HandleRightsChangeDuringTransfer;
            // A confirmed success closes the screen, which reverts the feature state just as the
            // close button does.
            transferRequestHandler.OnSuccessConfirmed += Close;

            // The picker and the request handler are registered as child consumers, so each input
            // event reaches both before the hotkeys.
            childInputConsumers = new input2.tools.ConsumersQueueAll(LogName, true);
            childInputConsumers.Register(transferRequestHandler);
            childInputConsumers.Register(optionsPicker);


            // Return triggers the action button and Escape triggers the close button, with no
            // modifier keys.
            triggers = new List<TriggerData>
            {
                TriggerData.Generate(ActionButton, new HotKeyConfig(KeyCode.Return, new KeyCode[] { })),
                TriggerData.Generate(CloseButton, new HotKeyConfig(KeyCode.Escape, new KeyCode[] { })),
            };
        }


        public virtual void Enter()
        {
            // A new Options(false) on every Enter means no option types are pre-checked and no
            // projects are kept from a previous visit.
            options = new Options(false);
            
            optionsPicker.SetContext(context);
            optionsPicker.SetOptions(options, thisOperation);
            optionsPicker.FireRepaintRequest();

            transferRequestHandler.SetContext(context);

            IsMinimized = false;

            FeaturesController.Instance.CurrentState = thisScreenEnum;
        }


        public void Exit()
        {
            Clear();
            IsMinimized = true;
        }

        protected virtual void Clear()
        {
            optionsPicker.Clear();
            transferRequestHandler.Clear();
        }




        protected void HandleProjectsSelectionChanged()
        {
            // Both a source project and at least one target are required; for example, a source
            // with zero targets gives false, and the picker only refreshes instead of loading
            // rights.
            var projectsSelected = options.sourceProject != null && options.targetProjects.Count > 0;

            context.IN.areProjectsSelected.Value = projectsSelected;

            if (projectsSelected)
                optionsPicker.LoadRights();
            else
                optionsPicker.Refresh();

            RefreshIsReadyForTransfer();
        }

        void HandleActionButtonClick()
        {
            // Sends the current Options object as it stands.
            transferRequestHandler.RequestTransfer(options);
        }
        void HandleSelectedOptionsChanged()
        {
            RefreshIsReadyForTransfer();
        }

        protected void RefreshIsReadyForTransfer()
        {
            context.IN.isReadyForTransfer.Value = optionsPicker.IsReadyForTransfer();
        }

        void HandleRightsChangeDuringTransfer()
        {
            // Pushes the handler's latest rights responses back into the picker when rights change
            // while a transfer is in progress.
            optionsPicker.ApplyRightsData(transferRequestHandler.Responces);
        }










        /// <summary>
        /// Replaces the base reaction to screen state changes with no action.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        { }


        protected void Close()
        {
            FeaturesController.Instance.RevertState();
        }





        /// <summary>
        /// The toggle consumer counts as active exactly while the screen is visible.
        /// </summary>
        bool IToggleConsumer.IsActive { get { return IsVisible; } }


        public void Consume(IReusableData inputData)
        {
            if(childInputConsumers != null)
                childInputConsumers.Consume(inputData);

            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            childInputConsumers?.Fill(log);
            TriggerData.Fill(log, triggers, true);
        }

    }
}
