/*
 * Marker component: AllLabelsLocalizier skips any iGUILabel on an object carrying it.
 */
using UnityEngine;
using iGUI;

[RequireComponent( typeof( iGUILabel ) )]
public class DontLocalizeThisLabel:MonoBehaviour
{
    
}
