/*
 * At Start, replaces the element's label text with its localized form, looked up with that text
 * and the element's full name; elem defaults to this object's iGUIElement.
 */
using aux;
using iGUI;
using UnityEngine;
using Daltalia.Localization;

[RequireComponent( typeof( iGUIElement ) ) ]
public class StaticLabelLocalizer:MonoBehaviour
{
    [SerializeField]
    iGUIElement elem;
    void Start()
    {
        if( elem == null )
        {
            elem = GetComponent<iGUIElement>();
        }

        if( elem != null )
        {
            elem.label.text = LocalizationImpl.Instance
                .Localize( elem.label.text, UnityHelpers.FullName( elem ) );
        }
    }
}
