
/*
 * Base for markup tools whose shapes are created only by dragging. Drag start makes a
 * CreatingSimpleMarkupCreationSubMode from ConstuctorWithProps and subscribes it before returning
 * it. Click returns no sub-mode getter, so clicks never start creation here.
 */
namespace markup.create
{
    public abstract class SimpleMarkupCreationMode<MP> : MarkupCreationMode<MP> where MP : class, IEditableMarkup, ICreatableByDrag
    {
        public SimpleMarkupCreationMode(IContext context, ui.common.ToggleButton2 toolbarButton, bool selectShapeAfterCreation)
            : base(context, toolbarButton, selectShapeAfterCreation)
        {
        }

        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(UnityEngine.Vector2 mousefrom, UnityEngine.Vector2 delta)
        {
            var mode = new CreatingSimpleMarkupCreationSubMode<MP>(this.context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(mode);
            return mode;
        }

        protected override System.Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(UnityEngine.Vector2 mouse, IEditableMarkup mp)
        {
            return null;
        }
    }
}
