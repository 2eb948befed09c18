using aux;
using UnityEngine;
using UnityEngine.UI;
using iGUI;

#if UNITY_EDITOR
using UnityEditor;
#endif


[ExecuteInEditMode]
public class GetAllStrings : MonoBehaviour
{
    [SerializeField] bool run = false;

    void Update()
    {
        if (run)
        {
            run = false;
            string log = "";
            TraverseHierarchy(transform, ref log);
            Debug.LogError(log);
        }
    }

    private void TraverseHierarchy(Transform t, ref string log)
    {
        foreach(Transform child in t.transform)
        {
            ui3GetStrings(child, ref log);
            ui5GetStrings(child, ref log);
            TraverseHierarchy(child, ref log);
        }
    }

    private bool ui3GetStrings(Transform t, ref string log)
    {
        var ig = t.GetComponent<iGUIElement>();
        if (ig == null)
            return false;
        Log(ig.label.text, ig.transform, ref log);
        return true;
    }
    private bool ui5GetStrings(Transform t, ref string log)
    {
        var txt = t.GetComponent<Text>();
        if (txt == null)
            return false;
        Log(txt.text, txt.transform, ref log);
        return true;
    }
    private void Log(string text, Transform obj, ref string log)
    {
        if (TypeHelper.ContainsCaseInsensitive(text, "sheet name"))
        {
            log += $"{UnityHelpers.FullName(obj)}: {text}" + "\n ";
            return;
        }
        if (TypeHelper.ContainsCaseInsensitive(text, "sheet description"))
        {
            log += $"{UnityHelpers.FullName(obj)}: {text}" + "\n ";
            return;
        }
        if (TypeHelper.ContainsCaseInsensitive(text, "name") && TypeHelper.ContainsCaseInsensitive(UnityHelpers.FullName(obj), "sheet"))
        {
            log += $"partial: {UnityHelpers.FullName(obj)}: {text}" + "\n ";
            return;
        }
        if (TypeHelper.ContainsCaseInsensitive(text, "description") && TypeHelper.ContainsCaseInsensitive(UnityHelpers.FullName(obj), "sheet"))
        {
            log += $"partial: {UnityHelpers.FullName(obj)}: {text}" + "\n ";
            return;
        }
    }
}
