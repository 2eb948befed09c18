/*
 * Abstract MonoBehaviour base exposing a parameterless BlockEvent for subclasses to raise.
 */
using System;

using UnityEngine;

public abstract class BlockerBase : MonoBehaviour
{
    public abstract event Action BlockEvent;
}
