/*
 * Serializable state blocks for the Forge integration screen, each a set of inspector-assigned
 * objects switched between hidden, idle, loading and error states. Each subclass calls its base
 * first and then sets its own extra object, so a chain of overrides leaves every level's objects
 * in step. ViewBlock toggles only its container; LoadableViewBlock adds loading and error holders
 * with an animation; the selectable, connect, hub, projects and success blocks add a combo box or
 * buttons.
 */
using UnityEngine;
using ui5;
using System;
using UnityEngine.UI;

namespace integration.forge.subviews
{
    public class ForgeIntegrationScreenSubviews
    {
        [Serializable]
        public class ViewBlock
        {
            [Header("Base::Holders")]
            [SerializeField] GameObject container;

            /// <summary>
            /// Base state methods only show or hide the whole container; a plain ViewBlock has no
            /// loading or error state.
            /// </summary>
            public virtual void SetHidden()
            {
                container.SetActive(false);
            }

            public virtual void SetIdle()
            {
                container.SetActive(true);
            }
        }

        [Serializable]
        public class LoadableViewBlock : ViewBlock
        {
            [Header("Loadable::Holders")]
            [SerializeField] GameObject loadingBlockContainer;
            [SerializeField] GameObject errorContainer;

            [Header("Loadable::Elements")]
            [SerializeField] RawImageAnimation loadingAnim;
            [SerializeField] public ZText errorLabel;

            public override void SetHidden()
            {
                base.SetHidden();

                loadingBlockContainer.SetActive(false);
                errorContainer.SetActive(false);

                loadingAnim.Stop();
            }

            public virtual void SetLoading()
            {
                // base.SetIdle binds to ViewBlock.SetIdle, so it only shows the container and runs
                // none of the overrides' idle steps.
                base.SetIdle();

                loadingBlockContainer.SetActive(true);
                errorContainer.SetActive(false);

                loadingAnim.Play();
            }

            public override void SetIdle()
            {
                base.SetIdle();

                loadingBlockContainer.SetActive(false);
                errorContainer.SetActive(false);

                loadingAnim.Stop();
            }

            public virtual void SetError()
            {
                base.SetIdle();

                loadingBlockContainer.SetActive(false);
                errorContainer.SetActive(true);

                loadingAnim.Stop();
            }
        }

        [Serializable]
        public class SelectableLoadableViewBlock : ForgeIntegrationScreenSubviews.LoadableViewBlock
        {
            /// <summary>
            /// Shown only in the idle state, so no selection can be made while the list loads or
            /// after an error.
            /// </summary>
            [Header("Selectable::Holders")]
            [SerializeField] GameObject comboBoxContainer;

            public override void SetHidden()
            {
                base.SetHidden();

                comboBoxContainer.SetActive(false);
            }

            public override void SetLoading()
            {
                base.SetLoading();

                comboBoxContainer.SetActive(false);
            }

            public override void SetIdle()
            {
                base.SetIdle();

                comboBoxContainer.SetActive(true);
            }

            public override void SetError()
            {
                base.SetError();

                comboBoxContainer.SetActive(false);
            }
        }

        [Serializable]
        public class SuccessBlock : ForgeIntegrationScreenSubviews.ViewBlock
        {
            /// <summary>
            /// Button exposed for the owning screen to wire; the block adds no state logic of its
            /// own.
            /// </summary>
            [Header("Success::Elements")]
            [SerializeField] public Button continueBtn;
        }

        [Serializable]
        public class ConnectBlock : ForgeIntegrationScreenSubviews.LoadableViewBlock
        {
            [Header("Connect::Elements")]
            [SerializeField] public Button connectBtn;
            [SerializeField] public Button retryBtn;
            [SerializeField] public ZText connectBtnText;

            /// <summary>
            /// The connect button is visible only when idle; it is hidden while hidden, loading or
            /// in error.
            /// </summary>
            public override void SetHidden()
            {
                base.SetHidden();
                connectBtn.gameObject.SetActive(false);
            }

            public override void SetLoading()
            {
                base.SetLoading();
                connectBtn.gameObject.SetActive(false);
            }

            public override void SetIdle()
            {
                base.SetIdle();
                connectBtn.gameObject.SetActive(true);
            }

            /// <summary>
            /// For example, SetError first runs LoadableViewBlock.SetError (container on, loading
            /// off, error on, animation stopped) and then hides the connect button.
            /// </summary>
            public override void SetError()
            {
                base.SetError();
                connectBtn.gameObject.SetActive(false);
            }
        }

        [Serializable]
        public class HubBlock : ForgeIntegrationScreenSubviews.SelectableLoadableViewBlock
        {
            /// <summary>
            /// Hub and projects blocks add only their combo box field; state switching comes from
            /// SelectableLoadableViewBlock.
            /// </summary>
            [Header("Hub::Elements")]
            [SerializeField] public HubComboBox comboBox;
        }

        [Serializable]
        public class ProjectsBlock : ForgeIntegrationScreenSubviews.SelectableLoadableViewBlock
        {
            [Header("Project::Elements")]
            [SerializeField] public ProjectComboBox comboBox;
        }
    }
}
