/*
 * Extends the GUI gesture handler so input over the issue-markup inspectors is blocked. Awake adds
 * each inspector's element and its comboboxes to the runtime blocker list. The webcam photo
 * container is added too, and if that singleton does not exist yet, the handler waits for its
 * instantiation event.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;
using markup;

public class CreateIssueGUIGestureHandlers : GUIGesturesHandler
{
	/// <summary>
	/// Source of the inspector components. Awake reads it directly, so it must be assigned in the
	/// scene.
	/// </summary>
	[SerializeField] GUICreateIssueMarkup manager;

    protected override void Awake()
    {
        // Runs first so the base setup happens before entries are added to runtimeblockContainers.
        base.Awake();

        AddWebCamScreenRuntimeBlocker();

        // Each inspector adds both its root element and its comboboxes. Dropdown lists can be
        // drawn outside the inspector's bounds and still need to block input.
        runtimeblockContainers.Add(manager.rectInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.rectInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.arrowInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.arrowInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.textInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.textInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.calloutInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.calloutInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.ellipseInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.ellipseInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.polygonInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.polygonInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.penInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.penInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.stampPinInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.stampPinInspector.GetComboboxes());

        runtimeblockContainers.Add(manager.regularPinInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.regularPinInspector.GetComboboxes());
    }

    void AddWebCamScreenRuntimeBlocker()
    {
        // Unsubscribes before anything else, so a callback run from the event cannot leave a
        // second subscription behind.
        Singleton<WebCameraPhotoTaker>.OnInstantiated -= AddWebCamScreenRuntimeBlocker;

        if (Singleton<WebCameraPhotoTaker>.IsInstantiated())
        {
            // The webcam singleton exists, so its container is blocked right away and no
            // subscription is left.
            runtimeblockContainers.Add(Singleton<WebCameraPhotoTaker>.Instance.container);
        }
        else
        {
            // The method calls itself again when the singleton appears; the unsubscribe at its top
            // then removes this handler.
            Singleton<WebCameraPhotoTaker>.OnInstantiated += AddWebCamScreenRuntimeBlocker;
        }
    }
}
