/*
 * Results panel column header that fills in the base presenter's name and tooltip from
 * HeadersBuilderHelper, keyed by its eHeaderType. Because the base presenter re-reads both on a
 * language change, they follow the current language.
 */
using System;
using aux;
using static SceneBuilder;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class ResultsPanelHeaderPresenter : HeaderPresenter<eHeaderType>
    {
        public ResultsPanelHeaderPresenter(HeaderData<eHeaderType> data, eHeaderType type, Header prefab) : base(data, type, prefab)
        {
        }

        protected override string GetTooltipCaption()
        {
            return HeadersBuilderHelper.GetTooltipCaption(this.Type);
        }

        protected override string GetColumnName()
        {
            return HeadersBuilderHelper.GetCaption(this.Type);
        }
    }
}
