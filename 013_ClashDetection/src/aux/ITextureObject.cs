/*
 * Contract for a disposable holder that exposes a Unity Texture2D.
 */
using System;
using UnityEngine;

namespace aux
{
    public interface ITextureObject : IDisposable
    {
        Texture2D texture { get; }
    }
}
