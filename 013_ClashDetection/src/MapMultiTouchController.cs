/*
 * Multi-touch controller for the map screen only, which also accepts touches that begin while a UI
 * element is focused or hovered.
 */
using application.logic;


public class MapMultiTouchController : MultiTouchController
    {
        protected override bool IsActiveOverUIElement
        {
            get
            {
                return true;
            }
        }

        public override bool ControllerIsActive()
        {
            return aux.Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN;
        }
    }
