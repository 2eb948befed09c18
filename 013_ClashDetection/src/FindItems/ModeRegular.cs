/*
 * Mode used while the window is shown and idle. It enables the buttons and passes condition edits
 * and hotkey input straight to the shared Context. Of the three modes, it is the only one that
 * adds conditions or forwards hotkeys, and its Activate and Close have nothing to set up or
 * release.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using vim;

namespace FindItems
{
    internal class ModeRegular : IMode
    {
        public bool IsVisible => true;
        public bool buttonsAvaliable => true;

        private Context context;

        public ModeRegular(Context context)
        {
            this.context = context;
        }
        public void Activate()
        {
        }

        public void Close()
        {
        }

        public void AddPropertyConditions(List<ralveto.Project.Props5.AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
        {
            context.AddPropertyConditions(attribValues, flags);
        }

        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            context.AddCondition(targetGroup, condition);
        }

        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            context.ReplaceCondition(presenter, condition);
        }

        #region Input
        /// <summary>
        /// Hotkeys reach the context only in this mode.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            context.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            context.Fill(log);
        }
        #endregion
    }
}
