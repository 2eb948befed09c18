/*
 * Asks the user to pick a positioning entry and reports the result once through a callback. Show
 * stores the callback, chooses the description text from the import flag, binds the items and
 * preselects the first one. OK reports the selected item's type and name. Cancel and window close
 * report a null type and an empty name. ClearAndInvokeAnswer clears the stored callback before
 * calling it, so whichever of these comes first is the only one that answers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using vim;

namespace BribeRo.Tabs
{
    public partial class ExportPositioningTab
    {
        #region Types

        /// <summary>
        /// Input for Show: the items to offer and whether the description should use the import
        /// wording.
        /// </summary>
        public readonly struct ShowArgs
        {
            public IEnumerable<Positioning.PositioningComboBoxItem> PositioningItems { get; }
            public bool IsImport { get; }

            public ShowArgs(IEnumerable<Positioning.PositioningComboBoxItem> positioningItems, bool isImport)
            {
                PositioningItems = positioningItems;
                IsImport = isImport;
            }
        }

        /// <summary>
        /// A null positioningType means no choice was made. Cancel and window close send it with an
        /// empty name.
        /// </summary>
        public delegate void AnswerDelegate(PositioningType? positioningType, string positioningName);

        #endregion

        #region Private Members

        /// <summary>
        /// Holds the pending callback between Show and the first answer. It is null when no answer
        /// is pending.
        /// </summary>
        AnswerDelegate _answer;

        #endregion

        #region Constructors

        public ExportPositioningTab()
        {
            InitializeComponent();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Show only replaces the callback. If a previous callback was never answered, it is
        /// dropped and never invoked.
        /// </summary>
        public void Show(ShowArgs args, AnswerDelegate answer)
        {
            _answer = answer;

            PositioningTextBlock.Text = args.IsImport
                ? LocResources.Resources.ModelPositioningImportDescription
                : LocResources.Resources.ModelPositioningDescription;

            PositioningComboBox.ItemsSource = args.PositioningItems;
            // Preselects the first item so OK has a selection to read.
            PositioningComboBox.SelectedIndex = 0;
        }

        #endregion

        #region Internal Methods

        internal void OnWindowClosed()
        {
            ClearAndInvokeAnswer(null, string.Empty);
        }

        #endregion

        #region Event Handlers

        private void CancelButton_Click(object sender, EventArgs e)
        {
            ClearAndInvokeAnswer(null, string.Empty);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            var selectedPositioning = (Positioning.PositioningComboBoxItem)PositioningComboBox.SelectedItem;

            ClearAndInvokeAnswer(selectedPositioning.PositioningType, selectedPositioning.Name);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing when no answer is pending, so a window close after OK or Cancel is ignored.
        /// </summary>
        private void ClearAndInvokeAnswer(PositioningType? positioningType, string positioningName)
        {
            if (_answer == null)
            {
                return;
            }

            var answer = _answer;

            // The field is cleared before the call, so any re-entrant close or click during the
            // callback returns early.
            _answer = null;
            answer.Invoke(positioningType, positioningName);
        }

        #endregion
    }
}
