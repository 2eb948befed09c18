/*
 * Serialized inspector data for one button: its element, tooltip element, a direction vector, two
 * hotkeys and a key string.
 */
using System;
using ui.common;
using UnityEngine;

[Serializable]
public class FitButton2Vector
{
   [SerializeField]
   public Element btn;

   [SerializeField]
   public Element tooltipBtn;

   [SerializeField]
   public Vector3 forward;

   [SerializeField]
   public KeyCode hotkey;

   [SerializeField]
   public KeyCode hotkey2;

   [SerializeField]
   public string keyNumber;
}
