using aux;
using DorviLin;
using settings;
using System.Collections.Generic;
using UnityEngine;
using ralveto.db;
using vim;
using PROJ = ralveto.Project.Props5;
using Vector2 = UnityEngine.Vector2;

public class Tooltip3D
{
    public static Tooltip3D Instance => LSingleton<Tooltip3D>.Instance;
    /// <summary>
    /// it is used to avoid race condition requests.
    /// if this value isn't null when request is done then cancel this request and hide
    /// </summary>
    object requestToken;

    public Tooltip3D() { }

    /// <summary>
    /// Do async request of data, keep this request and if another one is made, the first request is silently dropped.
    /// If the second request is done and the first is not, the data is not shown and the tooltip is hidden.
    /// </summary>
    public void LoadAndShowObjectProps(Vector2 positionUI, PROJ.EntityID id)
    {
        // Clearing the token first makes any request still pending drop its result.
        requestToken = null;
        if (id.IsEmpty)
        {
            Hide();
            return;
        }

        LoadPropsOrHide(positionUI, id);
    }

    public void ShowIssueProps(Vector2 positionUI, MarkerComponent issue)
    {
        requestToken = null;
        if (issue?.data == null)
        {
            Hide();
            return;
        }

        Tooltip3D_UI.Instance.Show(positionUI, issue);
    }

    public void Hide()
    {
        requestToken = null;
        if (Singleton<Tooltip3D_UI>.IsInstantiated())
            Tooltip3D_UI.Instance.IsVisible = false;
    }

    async void LoadPropsOrHide(Vector2 positionUI, PROJ.EntityID id)
    {
        var preset = PropertiesPresetController.Instance?.CurrentPreset;
        if (preset == null)
        {
            Hide();
            return;
        }
        var attribs = new List<AttribBase>();

        // Entries whose Get returns null are skipped. A null preset hides the tooltip above.
        preset.attribs.ForEach(x =>
        {
            x?.Get()?.Do(y => attribs.Add(y)); // for third party attrublessTypes returns NULL
        });

        if (attribs.Count == 0)
        {
            Hide();
            return;
        }

        // This request is tagged with a new token. A later call replaces or clears the token, and
        // this result is then discarded after the await.
        requestToken = new object();
        var localToken = requestToken;
        var res = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation("GetQuick props for hover in 3D", async () => await SceneBuilder.Instance.TreeModel.GetQuickAttribValuesAsync(new List<PROJ.EntityID>() { id }, attribs));

        if (localToken != requestToken) return;

        // Shown only when exactly one item comes back for the requested id and it has properties;
        // anything else hides the tooltip.
        if (res != null && res.Items?.Count == 1 && res.Items[0].EntityID.Equals(id) && res.Items[0].Props?.Count > 0)
        {
            Tooltip3D_UI.Instance.Show(positionUI, res.Items[0]);
        }
        else
        {
            Hide();
        }
    }
}
