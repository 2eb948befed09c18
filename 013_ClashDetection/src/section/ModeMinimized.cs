/*
 * Parked mode used while the section UI is hidden: constructing it hides the view, makes box faces
 * transparent and disconnects the toolbar, and Close undoes those steps and turns fly mode on.
 * Having no cut controls, it clears a cut by turning off scene clipping directly.
 */
using aux;
using UnityEngine;

namespace section
{
    public class ModeMinimized : IMode
    {
        Context context;
        ISectionMinimizedUI view;

        public bool IsVisible => false;
        public bool AllowsSheetApartFromPlaneCut => false;
        public bool IsClearSectionVisible => false;

        public ModeMinimized(Context context)
        {
            this.context = context;
            view = context.view;

            context.view.IsMinimized = true;
            view.SetHiddenState();
            context.box.ToggleFacesTransparent(true);
            MainBottomToolbar.Instance.DisconnectHandler(context.toolbarConnection);
        }

        public void Activate()
        {
        }

        public void Close()
        {
            context.view.IsMinimized = false;
            context.box.ToggleFacesTransparent(false);
            MainBottomToolbar.Instance.ConnectHandler(context.toolbarConnection);
            Singleton<FeaturesHlp>.Instance.FlyMode = true;
        }


        /// <summary>
        /// Goes straight to SceneBuilder because no box or plane model is active here; nothing
        /// happens when no SceneBuilder exists.
        /// </summary>
        public void ClearCut()
        {
            SceneBuilder sceneBuilder = SceneBuilder.Instance;
            if (sceneBuilder != null)
            {
                sceneBuilder.DisableSectionClipping(false);
            }
        }

        public void HandleClippingModeChanged()
        {

        }
    }
}
