/*
 * Empty component that only requires an iGUIElement on its GameObject.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class ComplexToggleFilters : MonoBehaviour
{

}
