/*
 * Settable generic state with validator and change events over pairs of states, and a revert that
 * reports success.
 */
using System;
using UnityEngine;

namespace common
{
    public interface IFiniteStateMachine<T>
    {
        T CurrentState { get; set; }
        event Func<T, T, bool> ChangeValidators;
        event Action<T, T> CurrentStateChanged;
        bool RevertState();
    }
}
