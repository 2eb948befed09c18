/*
 * A panel child with settable visibility and parent, hide, minimize and open, and a Closed event
 * alongside FireClosed.
 */
using System;
using UnityEngine;

namespace ui.screens
{
  public interface IPanelChild
  {
    bool Visible { get; set; }
    Transform Parent { get; set; }
    void Hide();
    void Minimize();
    void Open();
    event System.Action Closed;
    void FireClosed();    
  }
}
