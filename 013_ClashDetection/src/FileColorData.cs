/*
 * A serializable struct that holds one Unity Color, so the color can be stored with serialized
 * data.
 */
using System;
using UnityEngine;

[Serializable]
public struct FileColorData
{
    [SerializeField]
    public Color color;
}
