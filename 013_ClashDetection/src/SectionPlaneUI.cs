/*
 * Holds Inspector-assigned references to the section panel's content, clear, new and sheet-link
 * controls, without behaviour.
 */
using JsonFx.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UI = UnityEngine.UI;
using ui5;
using aux;
using vim;

public class SectionPlaneUI : MonoBehaviour
{
    [SerializeField] public GameObject content;
    [SerializeField] public UI.Button clearButton;
    [SerializeField] public UI.Button newButton;

    [SerializeField] public  ButtonToggle5 linkSheet;
}
