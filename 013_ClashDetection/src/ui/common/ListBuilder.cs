/*
 * Abstract base for components that build a list: subclasses implement build, cancel, connect and
 * disconnect, and call BuildStarted and BuildStoped so BuildActivated listeners get true and then
 * false.
 */
using System;
using UnityEngine;

namespace ui.common
{
    public abstract class ListBuilder : MonoBehaviour
    {
        protected void BuildStarted()
        {
            if (BuildActivated != null)
            {
                BuildActivated(true);
            }
        }

        protected void BuildStoped()
        {
            if (BuildActivated != null)
            {
                BuildActivated(false);
            }
        }

        public event Action<bool> BuildActivated;

        public abstract void Build();
        public abstract void CancelBuilding();
        public abstract void Connect();
        public abstract void Disconnect();
    }
}
