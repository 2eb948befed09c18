using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stays false until both SetFirst and SetSecond have received non-null props, then reports the AND
/// of the two.
/// </summary>
public class LateInitializationProps : IGetEventedProperty<bool>, IHasValue<bool>
{
    private IGetEventedProperty<bool> prop1 = null;
    private IGetEventedProperty<bool> prop2 = null;

    private AllTrueProps flags = null; //helper to combine multipe flags into single value

    public event Action<bool> OnChanged;

    public bool Value { get { return flags != null ? flags.Value : false; } }

    public void SetFirst(IGetEventedProperty<bool> prop) {

        prop1 = prop;
        TryCreateEventedProperty();

    }

    public void SetSecond(IGetEventedProperty<bool> prop) {

        prop2 = prop;
        TryCreateEventedProperty();

    }

    void TryCreateEventedProperty() {

        // The combined helper is built only once; a later SetFirst or SetSecond stores the new
        // prop but the helper keeps the first pair.
        if (flags == null) {

            if (prop1 != null && prop2 != null) {

                flags = new AllTrueProps(new List<IGetEventedProperty<bool>>() { prop1, prop2 });

                // Creation raises an event only when the combined value is already true, since Value
                // was false before both props were set.
                flags.OnChanged += Flags_OnChanged;
                if (flags.Value) {
                    Flags_OnChanged(true);
                }
            }
        }

    }

    private void Flags_OnChanged(bool state) {
        if (OnChanged != null) {
            OnChanged(state);
        }
    }

    

}
