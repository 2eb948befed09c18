/*
 * Keeps one text entry per marker in memory on a component, keyed by the string form of the
 * marker's GUID. Save first disposes and removes any earlier entry for that marker, then stores a
 * new one. Load returns null when nothing is stored.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;

public class MarkersStash : MonoBehaviour
{
    public void Save(vim.Marker m, string text)
    {
        Data d = new Data(text);

        ClearSavedData(m);
        markerId2Data[m.GUID.ToString()] = d;
    }

    public Data Load(vim.Marker m)
    {
        Data result = null;

        {
            markerId2Data.TryGetValue(m.GUID.ToString(), out result);
        }

        return result;
    }

    public void ClearSavedData(vim.Marker m)
    {
        Data d;
        if (markerId2Data.TryGetValue(m.GUID.ToString(), out d))
        {
            d.Dispose();
            markerId2Data.Remove(m.GUID.ToString());
        }
    }

    /// <summary>
    /// Keyed by GUID string, so two marker objects with the same GUID share one entry.
    /// </summary>
    private Dictionary<string, Data> markerId2Data = new Dictionary<string, Data>();

    public class Data
    {
        public Data(string text)
        {
            this.text = text;
        }

        public void Dispose()
        {
        }

        public string text;
    }
}
