/*
 * Links several external integrations one after another from a flag set. Procore goes first, then
 * Box, then Forge. Each chosen flag is cleared from the pending set, and a link task is built and
 * run for it. The task's OnComplete re-enters the chain to pick the next flag. When nothing
 * remains, a custom finish action runs once if one was given. Otherwise the integration list
 * screen is shown.
 */
using System;

namespace integration {
    public class IntegrationLinker {
        IntegrationFlags integrationsLeftToLink;
        Action customOnFinishAction;
        IIntegrationLinkTask currentTask;

        public void LinkIntegrations(IntegrationFlags integrations, Action customOnFinishAction = null) {
            integrationsLeftToLink = integrations;
            this.customOnFinishAction = customOnFinishAction;
            TryLinkNextIntegration();
        }

        void TryLinkNextIntegration() {
            if (integrationsLeftToLink == IntegrationFlags.None) {
                HandleAllIntegrationsLinked();
                return;
            }

            // The short-circuit order fixes the sequence. For Procore|Forge, Procore runs first
            // and only Forge is left for the next round.
            if (TryLinkIntegration(IntegrationFlags.Procore) ||
                TryLinkIntegration(IntegrationFlags.Box) ||
                TryLinkIntegration(IntegrationFlags.Forge)) {
                return;
            }

            // This is reached when the pending flags are not None but contain none of the three
            // known bits, so the chain ends instead of waiting.
            HandleAllIntegrationsLinked();
        }

        void HandleAllIntegrationsLinked() {
            if (customOnFinishAction != null) {
                customOnFinishAction();
                // The action is cleared before returning, so a later run without its own action
                // falls back to showing the list screen.
                customOnFinishAction = null;
                return;
            }

            aux.Singleton<IntegrationListScreen>.Instance.Show();
        }

        bool TryLinkIntegration(IntegrationFlags singleFlag) {
            // The flag must be fully set in the pending set. The XOR below then clears exactly
            // that bit and never sets it.
            if ((integrationsLeftToLink & singleFlag) != singleFlag) {
                return false;
            }

            integrationsLeftToLink ^= singleFlag;

            StartLinkingIntegration(singleFlag);
            return true;
        }

        void StartLinkingIntegration(IntegrationFlags singleFlag) {
            if (currentTask != null) {
                // The previous task is detached so its completion cannot restart the chain a
                // second time.
                currentTask.OnComplete -= TryLinkNextIntegration;
            }

            currentTask = GetIntegrationLinkTask(singleFlag);
            if (currentTask == null) {
                HandleAllIntegrationsLinked();
                return;
            }

            currentTask.OnComplete += TryLinkNextIntegration;
            currentTask.Run();
        }

        IIntegrationLinkTask GetIntegrationLinkTask(IntegrationFlags singleFlag) {
            switch (singleFlag) {
                case IntegrationFlags.Procore:
                    return new procore.ProcoreIntegrationLinkTask();
                case IntegrationFlags.Box:
                    return new box.BoxIntegrationLinkTask();
                case IntegrationFlags.Forge:
                    return new forge.ForgeIntegrationLinkTask();
            }

            return null;
        }
    }
}
