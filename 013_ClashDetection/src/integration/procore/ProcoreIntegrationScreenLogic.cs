/*
 * Keeps the integration screen's visibility in step with the global feature state. It subscribes
 * to FeaturesController state changes when constructed, and calls Enter or Exit on the screen when
 * the new state and the screen's visibility disagree.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using ralveto;
using iGUI;
using aux;
using application.logic;
using amazon.lib;
using services;

namespace integration.procore
{
    public class ProcoreIntegrationScreenLogic
    {
        ProcoreIntegrationScreen view { get => Singleton<ProcoreIntegrationScreen>.Instance; }
        bool isViewExist { get => Singleton<ProcoreIntegrationScreen>.IsInstantiated(); }

        public ProcoreIntegrationScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes leave the screen as it is, so a confirmation popup opened
            // over it does not hide it.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            {
                return;
            }

            // Transit between states
            bool isSelfVisible = isViewExist && !view.IsMinimized;
            bool wantShow = (to == ScreensEnum.PROCORE_INTEGRATION_SCREEN);
            if (wantShow != isSelfVisible)
            {
                if (wantShow)
                {
                    view.Enter();
                }
                else
                {
                    view.Exit();
                }
            }
        }
    }
}
