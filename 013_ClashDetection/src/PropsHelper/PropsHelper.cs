/*
 * Defines the property drawing modes for a selection and a three-way selection state of none, all
 * or partial.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using ui6;

namespace PropsHelper
{
    public enum DrawPropertiesMode
    {
        None,
        Single,
        LastInteracted,
        Common,
        MultiSelection,
        NothingSelected = None // the collaboration panel's name for None
    }

    public enum SelectionState
    {
        NONE,
        ALL,
        PARTIALLY
    }
}
