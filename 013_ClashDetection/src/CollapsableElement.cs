/*
 * Pairs the object to hide with the LayoutElement whose minWidth and order decide when it is
 * hidden.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(LayoutElement))]
public class CollapsableElement : MonoBehaviour
{
    public GameObject element;
    public LayoutElement layoutElement;

    public int order;
}
