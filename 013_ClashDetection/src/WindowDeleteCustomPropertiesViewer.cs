/*
 * Holds references for the delete-confirmation window: canvas, delete and cancel buttons, and two
 * alternative labels.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using ui.common;
using AppProfiler;

public class WindowDeleteCustomPropertiesViewer : MonoBehaviour
{
    public Canvas canvas;
    public Button DeleteBtn;
    public Button CancelBtn;
    public GameObject DeleteOnlyPropsLabel;
    public GameObject DeletePropsAndCategoriesLabel;
}
