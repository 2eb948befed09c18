/*
 * The contract the integration screen uses to swap its connect, edit and hidden behaviours over
 * one shared set of blocks.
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
    public interface IProcoreIntegrationScreenMode
    {
        void Activate();
        void Deactivate();
        string GetTitleFormat();

        void ImitateActionBtnClick();
    }
}
