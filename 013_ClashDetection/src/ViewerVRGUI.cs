/*
 * Adapts VRGUI for the viewer by hiding the system cursor when mouse input is accepted. Each VR
 * GUI pass sends OnGUI to the iGUI root and then draws the enabled post-draw elements after it, so
 * they render on top.
 */
using UnityEngine;
using iGUI;
using System.Linq;

/// makes VR adaptation of VRGUI mechanism (Plane and Crosagir generation)
public class ViewerVRGUI : VRGUI{
	public iGUIElement[] postDrawLayers;


	public override void Start(){
        base.Start();
        if (acceptMouse){
            Cursor.visible = false;
        }
    }

    public override void OnVRGUI(){
        iGUIRoot iGUIRoot = iGUIRoot.instance;
        if (iGUIRoot != null){
            iGUIRoot.SendMessage("OnGUI");
            if (postDrawLayers.Count() > 0){
                foreach (iGUIElement element in postDrawLayers){
                    // Disabled layers are skipped, so turning one off removes it from the overlay
                    // without changing the array.
                    if (element.enabled)
                    {
                        element.SendMessage("draw");
                    }
                }
            }
        }
    }
}
