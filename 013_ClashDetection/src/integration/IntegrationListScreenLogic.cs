/*
 * Keeps the integration list screen's visibility in step with the features controller's current
 * state. It also tells the controller's history whether a transition should be recorded.
 */
using aux;
using application.logic;

namespace integration {
    public class IntegrationListScreenLogic {
        IntegrationListScreen view => Singleton<IntegrationListScreen>.Instance;

        bool isViewExist => Singleton<IntegrationListScreen>.IsInstantiated();

        public IntegrationListScreenLogic() {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;
        }

        void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            // Message and modal boxes open on top of the current screen, so the list keeps its
            // visibility while they show.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) {
                return;
            }

            // Without an instance the screen counts as hidden. A transition to the list screen
            // then creates it through the singleton when Enter is called.
            var visibleCurrent = isViewExist && !view.IsMinimized;
            var visibleExpected = to == ScreensEnum.INTEGRATION_LIST_SCREEN;

            if (visibleExpected != visibleCurrent) {
                if (visibleExpected) view.Enter();
                else view.Exit();
            }
        }

        bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to) {
            // Only a transition from the list screen to itself is left out of the history; every
            // other transition is recorded.
            if (from == ScreensEnum.INTEGRATION_LIST_SCREEN) {
                if (to == ScreensEnum.INTEGRATION_LIST_SCREEN) {
                    return false;
                }
            }
            
            return true;
        }
    }
}
