/*
 * The mode used while the screen is minimized: Activate hides all five blocks and the other
 * members do nothing.
 */
using UnityEngine;
using amazon.lib;
using static amazon.lib.Procore;
using ralveto;
using aux;
using loader;
using services;
using integration.procore.subviews;
using application.logic;

namespace integration.procore
{
    public class HiddenMode : IProcoreIntegrationScreenMode
    {
        private OrganizationsBlock organization;
        private ProjectsBlock project;
        private ModesBlock modes;
        private ConnectBlock connect;
        private SuccessBlock success;

        public HiddenMode(OrganizationsBlock organization, ProjectsBlock project, ModesBlock modes, ConnectBlock connect, SuccessBlock success)
        {
            this.organization = organization;
            this.project = project;
            this.modes = modes;
            this.connect = connect;
            this.success = success;
        }

        /// <summary>
        /// It makes no subscriptions, so Deactivate has nothing to undo.
        /// </summary>
        public void Activate()
        {
            organization.SetHidden();
            project.SetHidden();
            modes.SetHidden();
            connect.SetHidden();
            success.SetHidden();
        }

        public void Deactivate()
        {

        }

        /// <summary>
        /// A null title makes the screen clear its header label.
        /// </summary>
        public string GetTitleFormat()
        {
            return null;
        }

        public void ImitateActionBtnClick()
        {

        }
    }
}
