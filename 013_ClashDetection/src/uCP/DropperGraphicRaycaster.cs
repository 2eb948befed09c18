/*
 * A graphic raycaster whose sort-order priority is the serialized _priority, which defaults to 1.
 */
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace uCP
{
    public class DropperGraphicRaycaster: GraphicRaycaster
    {
        public int _priority = 1;
        public override int sortOrderPriority
        {
          get { return _priority; }
        }
    }
}
