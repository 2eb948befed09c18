/*
 * Shows one parameter as a key text and a value text built from ToDisplayableString, as a row the
 * info panel spawns and recycles.
 */
using UnityEngine;
using UnityEngine.UI;
using paramData;
using aux;

/// <summary>
/// one line presentation like "GROSSAREA: 1222 m2"
/// </summary>
public class CdeInfoStringedPropertyDisplayer : MonoBehaviour, IPropertyDataDisplayer
{
    [SerializeField] private Text KeyText;
    [SerializeField] private Text ValueText;

    public void Refresh(IParamData paramData)
    {
        // A null parameter blanks both texts instead of failing.
        if (paramData != null)
        {
            KeyText.text = paramData.Key;
            ValueText.text = paramData.ToDisplayableString();
            return;
        }

        KeyText.text = string.Empty;
        ValueText.text = string.Empty;
    }

    public void Recycle(bool changeParent = true)
    {
        // The go property exposes this same object so the panel can toggle it.
        gameObject.Recycle(changeParent);
    }
    public GameObject go => gameObject;
}
