using aux;
using UnityEngine;
using UnityEngine.UI;
using iGUI;

#if UNITY_EDITOR
using UnityEditor;
#endif


[ExecuteInEditMode]
public class GetHierarchy : MonoBehaviour
{
    [SerializeField] bool run = false;

    [SerializeField] int therhold = 300;
    [SerializeField] int targetLayer = 1;

    void Update()
    {
        if (run)
        {
            run = false;
            string log = "";
            var count = 1;
            CountChildrenAndComponents(count, transform, ref log);
            Debug.LogError(log);
        }
    }

    private int CountChildrenAndComponents(int offset, Transform t, ref string log)
    {
        int childrenCount = 2;
        var currentCount = t.GetComponents<Component>().Length;
        childrenCount += currentCount;
        foreach (Transform child in t.transform)
        {
            var subTreeCount = CountChildrenAndComponents(offset + 1, child, ref log);
            childrenCount += subTreeCount;
        }
        if ((targetLayer == 0 && childrenCount > therhold) || (targetLayer != 0 && offset <= targetLayer))
        {
            for (int i = 0; i < offset; i++)
                log += "  ";

            log += $"{childrenCount,5}   {t.name}";
            log += "\n";
        }
        return childrenCount;
    }
}
