using System;
using ui.text;
using UnityEngine;

/// <summary>
/// One text field of the profile tab (first name, last name, e-mail): the tab fills it without
/// raising change callbacks, reads it on save and locks it where the value may not be edited.
/// </summary>
[Serializable]
public sealed class ProfileTextField : MonoBehaviour
{
    [SerializeField]
    private TextControl text;

    public string Value
    {
        get { return text.Value; }
    }

    public void SetText(string value)
    {
        text.ValueSilent = value;
    }

    /// <summary>
    /// A locked field keeps showing its text; only editing is switched off.
    /// </summary>
    public void Toggle(bool editable)
    {
        text.readOnly = !editable;
    }

    public bool IsReadOnly()
    {
        return text.readOnly;
    }
}
