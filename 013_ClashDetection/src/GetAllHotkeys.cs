using aux;
using ui.common;
using ui5;
using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

[ExecuteInEditMode]
public class GetAllHotkeys : MonoBehaviour
{
    [SerializeField] bool run = false;
    [SerializeField] bool runAndRemoveSelf = false;

    [SerializeField] bool removeHotkeysOnRun = false;

    void Update()
    {
        if (run || runAndRemoveSelf)
        {
            var removeSelfAfter = runAndRemoveSelf;
            run = false;
            runAndRemoveSelf = false;
            string log = "";
            TraverseHierarchy(transform, ref log);
            Debug.LogError(log);
            if (removeSelfAfter)
            {
                DestroyImmediate(this);
            }
        }
    }

    private void TraverseHierarchy(Transform t, ref string log)
    {
        foreach (Transform child in t.transform)
        {
            ui3GetHotKeys(child, ref log);
            ui3GetHotKeys2(child, ref log);
            ui5GetHotKeys(child, ref log);
            TraverseHierarchy(child, ref log);
        }
    }

    private bool ui3GetHotKeys(Transform t, ref string log)
    {
        var area = t.GetComponent<Area>();
        if (area == null)
            return false;

        var hk = area.GetHotKeysString();
        if (string.IsNullOrEmpty(hk))
            return false;

        if(removeHotkeysOnRun)
        {
            area.RemoveHotkeys();
        }

        log += $"{area.FullName}: {hk}" + "\n ";
        return true;
    }

    private bool ui5GetHotKeys(Transform t, ref string log)
    {
        var comps = t.GetComponents<HotkeyProvider>();
        if (comps == null)
            return false;
        if (comps.Length == 0)
            return false;
        foreach (var c in comps)
        {
            string hk = c.GetHotKeys();
            if (!string.IsNullOrEmpty(hk))
            {
                log += $"{aux.UnityHelpers.FullName(c)}: {hk}" + "\n ";
            }
            if (removeHotkeysOnRun)
            {
                DestroyImmediate(c);
            }
        }
        return true;
    }

    private bool ui3GetHotKeys2(Transform t, ref string log)
    {
        var comps = t.GetComponents<Area5HotkeyProvider>();
        if (comps == null)
            return false;
        if (comps.Length == 0)
            return false;
        foreach (var c in comps)
        {
            string hk = c.GetHotKeys();
            if (!string.IsNullOrEmpty(hk))
            {
                log += $"{aux.UnityHelpers.FullName(c)}: {hk}" + "\n ";
            }
            if (removeHotkeysOnRun)
            {
                DestroyImmediate(c);
            }
        }
        return true;
    }
}
