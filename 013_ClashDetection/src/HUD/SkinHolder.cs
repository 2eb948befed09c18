/*
 * Swaps GUI.skin for the given skin on construction and restores the previous skin on Dispose,
 * which suits a using block.
 */
using System;
using UnityEngine;

namespace HUD
{
    public class SkinHolder : IDisposable
    {
        private readonly GUISkin skin;

        public SkinHolder(GUISkin newSkin)
        {
            skin = GUI.skin;
            GUI.skin = newSkin;
        }

        public void Dispose()
        {
            GUI.skin = skin;
        }
    }
}
