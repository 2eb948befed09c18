/*
 * Defines the two modes the preset editor controller switches between. DefaultMode turns the
 * viewer's edit state off and hides the add-property button. EditMode turns the edit state on.
 * Both reach the viewer through the controller's Context struct, aliased here as CC, and are
 * created fresh on each switch by the controller.
 */
using UnityEngine;
using aux;
using PropsHelper;
using System;

namespace PresetEditor
{
    //Mode and controller interactions
    using CC = PresetEditorController.Context;

    //Mode parents
    public static class ModeTypes
    {
        public class Base : SSet.Mode<CC> { }
        public class Single : SSet.SingleMode<CC> { }
        public class Repeatable : SSet.RepeatableMode<CC> { }
    }


    //Type implementations
    public sealed class DefaultMode : ModeTypes.Repeatable
    {
        public DefaultMode(CC cc) : base(cc)
        {
        }

        protected override void Enter()
        {
            context.viewer.SetIsEditMode(false);

            context.viewer.btnAddProp.SetIsVisible(false);
        }

        protected override void Exit()
        {
        }
    }

    public sealed class EditMode : ModeTypes.Repeatable
    {
        public EditMode(CC cc) : base(cc)
        {
        }

        protected override void Enter()
        {
            // EditMode leaves the add-property button's visibility untouched; only DefaultMode
            // hides it.
            context.viewer.SetIsEditMode(true);
        }

        protected override void Exit()
        {
            
        }
    }
}
