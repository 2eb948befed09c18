/*
 * Base for components that adjust their data to the device type: Start, and the Change data
 * context menu in the editor, pass HelperV5.UseTabletSetting to the subclass's ChangeData.
 */
using UnityEngine;

namespace ui5
{
    public abstract class DataChanger : MonoBehaviour
    {
        protected abstract void ChangeData(bool isTabletDevice);

        protected bool IsTabletDevice
        {
            get
            {
                return HelperV5.UseTabletSetting;
            }
        }

        protected virtual void Start()
        {
            ChangeData();
        }

        [ContextMenu("Change data")]
        void ChangeData()
        {
            var isTabletDevice = IsTabletDevice;
            ChangeData(isTabletDevice);
        }
    }
}
