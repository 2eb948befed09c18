/*
 * Exposes the shared VWBridge5 instance through a static property.
 */
namespace Evvirel
{
    public class MarkersApp
    {
        static public VWBridge5 Instance
        {
            get
            {
                return VWBridge5.Instance;
            }
        }

    }
}
