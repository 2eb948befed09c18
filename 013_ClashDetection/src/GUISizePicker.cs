/*
 * Binds GUIPicker to int data shown through SizeToggle items, adding nothing.
 */
using UnityEngine;
using iGUI;
using aux;

public class GUISizePicker : GUIPicker<int, SizeToggle>
{
}
