/*
 * Lists comparison operators for a custom rule; NONE is -1, so Equal starts at zero.
 */
using System.IO;
using RTLTMPro;
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using vim;
using File = System.IO.File;

namespace ClashDetection
{
    public enum CustomRuleType
    {
        NONE = -1,
        Equal,
        More,
        MoreOrEqual,
        Less,
        LessOrEqual,
        Between,
    }
}
