/*
 * Points every dependent StyleController at this object's Area as its interactive area, in Awake
 * so the link exists before Start calls run; a null array or null entries are skipped.
 */
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Area))]
    public sealed class ComplexStyleController : MonoBehaviour
    {
        [SerializeField]
        private StyleController[] dependensies;

        Area Holder
        {
            get;
            set;
        }

        private void Awake()
        {
            Holder = GetComponent<Area>();
            if (dependensies != null)
            { 
                foreach(var s in dependensies)
                {
                    if (s != null)
                    {
                        s.InteractiveArea = Holder;
                    }
                }
            }
        }
    }
}
