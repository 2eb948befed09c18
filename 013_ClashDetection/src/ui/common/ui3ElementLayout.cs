/*
 * Marks a child whose ignore flag excludes it from content size fitting.
 */
using ui.common;
using UnityEngine;

namespace ui.common
{
    public sealed class ui3ElementLayout : AreaController {
        [SerializeField]
        public bool ignore;
    }
}
