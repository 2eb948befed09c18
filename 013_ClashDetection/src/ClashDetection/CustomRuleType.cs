using System.IO;
using BCFapi;
using RTLTMPro;
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using vim;
using BCFapi.Optional;
using BCFV3 = BCFapi.V3;
using BCFV2 = BCFapi.V2;
using File = System.IO.File;
using TreeModel = vim.TreeModel;

namespace ClashDetection
{
    public enum CustomRuleType
    {
        /// <summary>
        /// -1 marks no rule, so Equal starts at 0.
        /// </summary>
        NONE = -1,
        Equal,
        More,
        MoreOrEqual,
        Less,
        LessOrEqual,
        Between,
    }
}
