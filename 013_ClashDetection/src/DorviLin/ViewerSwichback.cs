using System;
using UnityEngine;

namespace DorviLin
{
    public interface IViewerSwitchbackReceiver
    {
        void RpcRequest_ViewerSwitchback_ToIssue(AppCommon from, byte[] data);
    }

    /// <summary>
    /// Options combine bitwise. For example, Isolate | Transparent = 0x05, and None (0) means no
    /// option is set.
    /// </summary>
    [System.Flags]
    public enum ClashView
    {
        None = 0x00,
        Isolate = 0x01,
        SectionBox = 0x02,
        Transparent = 0x04
    }
}
