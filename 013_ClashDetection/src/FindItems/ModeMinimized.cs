/*
 * Mode held while the window is hidden. It reports itself invisible with buttons disabled, does
 * nothing on activate, close or hotkeys, and logs an error if conditions are added. Replacing a
 * condition still goes to the shared Context, so that call works even while minimized.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using vim;

namespace FindItems
{
    internal class ModeMinimized : IMode
    {
        public bool IsVisible => false;
        public bool buttonsAvaliable => false;

        private Context context;

        public ModeMinimized(Context context)
        {
            this.context = context;
        }
        public void Activate()
        {
        }

        public void Close()
        {
        }


        #region NotInMinimizedMode
        /// <summary>
        /// Manager.AddCondition and AddPropertyConditions reach these while the window is hidden;
        /// nothing is added.
        /// </summary>
        public void AddPropertyConditions(List<ralveto.Project.Props5.AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
        {
            UnityEngine.Debug.LogError("Exception: AddPropertyConditions in minimized mode");
        }

        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            UnityEngine.Debug.LogError("Exception: AddCondition in minimized mode");
        }
        #endregion

        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            context.ReplaceCondition(presenter, condition);
        }

        #region Input

        public void Consume(input2.IReusableData inputData)
        {

        }

        public void Fill(input2.Input2Log log)
        {

        }
        #endregion
    }
}
