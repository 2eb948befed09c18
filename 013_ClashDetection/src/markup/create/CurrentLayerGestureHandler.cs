/*
 * Routes each gesture to the handler of the layer the context currently holds as current, looking
 * that layer up on every call so a layer switch takes effect at the next event. With no current
 * layer, gestures that return bool report false, and Drag and FinishDrag do nothing.
 */
using UnityEngine;

namespace markup.create
{
    public class CurrentLayerGestureHandler : IGestureHandler
    {
        /// <summary>
        /// Only the context is kept, not the layer itself, so this handler never holds on to a
        /// layer that is no longer current.
        /// </summary>
        private IContext context;

        public CurrentLayerGestureHandler(IContext context)
        {
            this.context = context;
        }

        bool IGestureHandler.BlockMouseDown(Vector2 mouse) => context.currentLayer != null ? context.currentLayer.handler.BlockMouseDown(mouse):false;

        bool IGestureHandler.Click(Vector2 mouse) => context.currentLayer != null ? context.currentLayer.handler.Click(mouse) : false;

        bool IGestureHandler.DoubleClick(Vector2 mouse) => context.currentLayer != null ? context.currentLayer.handler.DoubleClick(mouse) : false;

        /// <summary>
        /// Drag has no result to report, so a missing layer simply drops the movement.
        /// </summary>
        void IGestureHandler.Drag(Vector2 mouseFrom, Vector2 delta) { if (context.currentLayer != null) context.currentLayer.handler.Drag(mouseFrom, delta); }

        bool IGestureHandler.DragStart(Vector2 mouseFrom, Vector2 delta) => context.currentLayer != null ? context.currentLayer.handler.DragStart(mouseFrom, delta) : false;

        void IGestureHandler.FinishDrag() { if (context.currentLayer != null) context.currentLayer.handler.FinishDrag(); }

        bool IGestureHandler.Hover(Vector2 mouse) => context.currentLayer != null ? context.currentLayer.handler.Hover(mouse) : false;

        bool IGestureHandler.Press(Vector2 mouse) => context.currentLayer != null ? context.currentLayer.handler.Press(mouse) : false;
                

        bool IGestureHandler.ZoomGesture(Vector2 center, float value) => context.currentLayer != null ? context.currentLayer.handler.ZoomGesture(center, value) : false;
        
        bool IGestureHandler.Wheel(Vector2 center, float value) => context.currentLayer != null ? context.currentLayer.handler.Wheel(center, value) : false;
    }
}
