/*
 * Edit info field for choosing a stamp template; its refresh only passes the base field data on to
 * GUIEditInfoFiled.
 */
using UnityEngine;

namespace info
{
    public class MarkerInfoSelectStampTemplateField : GUIEditInfoFiled, IRefreshableBy<MarkerInfoSelectStampTemplateField.RefreshData>
    {
        public struct RefreshData
        {
            public GUIEditInfoFiled.Data baseData;
        }

        public void Refresh(RefreshData data)
        {
            base.Refresh(data.baseData);
        }
    }
}
