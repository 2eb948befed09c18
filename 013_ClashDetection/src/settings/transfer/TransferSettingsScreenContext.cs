/*
 * Holds the boolean state of the settings-transfer screen and derives the visibility and
 * interactivity of its controls from it. Components such as the project picker and the transfer
 * request handler write the Input flags. The Output properties are built once in the constructor
 * as AllTrueProps over those flags or their negations, so views bind to Output rather than
 * repeating the rules. Output is constructed from this same Input instance, so Input has to be
 * created first.
 */
using aux;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer
{
    /// <summary>
    /// "MODEL" CLASS - set of input data and business rules that determine output values
    /// </summary>
    public class TransferSettingsScreenContext
    {
        public Input IN { get; private set; }
        public Output OUT { get; private set; }

        public TransferSettingsScreenContext()
        {
            IN = new Input();
            OUT = new Output(IN);
        }
        
        // Set of boolean input properties
        public class Input
        {
            public EventedProperty<bool> isRightsLoadMessageVisible { get; private set; }
            public EventedProperty<bool> isTransferLoadMessageVisible { get; private set; }
            public EventedProperty<bool> areProjectsSelected { get; private set; } // ProjectPicker - selected projects exist
            public EventedProperty<bool> isReadyForTransfer { get; private set; } // Options - checks that matter for the transfer operation to take place
            public EventedProperty<bool> isProjectsPickerCoveringOptions { get; private set; } // ProjectPicker - control state

            public Input()
            {
                isRightsLoadMessageVisible = new EventedProperty<bool>();
                isTransferLoadMessageVisible= new EventedProperty<bool>();
                areProjectsSelected= new EventedProperty<bool>();
                isReadyForTransfer= new EventedProperty<bool>();
                isProjectsPickerCoveringOptions = new EventedProperty<bool>();
            }
        }
        
        // Output value properties (computed from the input values)
        public class Output
        {
            public AllTrueProps optionsVisible { get; private set; }
            public AllTrueProps actionButtonVisible { get; private set; }
            public AllTrueProps projectsInteractable { get; private set; }
            public AllTrueProps optionsInteractable { get; private set; }
            public AllTrueProps actionButtonInteractable { get; private set; }
            public AllTrueProps closeButtonInteractable { get; private set; }

            // business rules
            public Output(Input IN)
            {
                // This negation is reused by several rules: the project list and close button
                // depend on it directly, and it is also part of the no-popup condition.
                var isLoadTransferMessageNotVisible = new PropertyNot(IN.isTransferLoadMessageVisible);
                // No popup means neither the rights loader message nor the transfer loader message
                // is showing; both must be hidden before options and the action button can be
                // used.
                var isProjectPickerNotShowingPopup = new AllTrueProps(new IGetEventedProperty<bool>[] { new PropertyNot(IN.isRightsLoadMessageVisible), isLoadTransferMessageNotVisible });
                var isProjectPickerNotCoveringOptions = new PropertyNot(IN.isProjectsPickerCoveringOptions);
                
                this.optionsVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
                {
                    isProjectPickerNotCoveringOptions,
                });
                this.actionButtonVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
                {
                    isProjectPickerNotCoveringOptions,
                });
                this.projectsInteractable = new AllTrueProps(new IGetEventedProperty<bool>[]
                {
                    isLoadTransferMessageNotVisible,
                });
                // Options become usable only once targets are picked and no loader message is up.
                // For example, a visible rights-loading message still leaves the options disabled
                // even with projects selected.
                this.optionsInteractable = new AllTrueProps(new IGetEventedProperty<bool>[]
                {
                    isProjectPickerNotShowingPopup,
                    IN.areProjectsSelected
                });
                // The action button adds isReadyForTransfer to the options rule, so no popup,
                // selected projects and readiness must all hold.
                this.actionButtonInteractable = new AllTrueProps(new IGetEventedProperty<bool>[]
                {
                    isProjectPickerNotShowingPopup,
                    IN.areProjectsSelected,
                    IN.isReadyForTransfer
                });
                this.closeButtonInteractable = new AllTrueProps(new IGetEventedProperty<bool>[]
                {
                    isLoadTransferMessageNotVisible,
                });
            }
        }
    }
}
