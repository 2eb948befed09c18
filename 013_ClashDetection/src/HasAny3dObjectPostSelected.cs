/*
 * Boolean flag that is true while the scene tree model counts at least one post-selected object.
 * Once Awake subscribes it, it recomputes on scene load, scene close and each visual-state change.
 */
using static SceneBuilder;
using UnityEngine;

public class HasAny3dObjectPostSelected
    : EventedPropertyGet<bool>
{
    public HasAny3dObjectPostSelected()
        : base(false)
    {
    }

    public void Awake()
    {
        SceneLoader.Instance.SceneLoaded += Refresh;
        SceneLoader.Instance.SceneClosed += Refresh;
        SceneBuilder.OnChangedVisualState += SceneBuilder3_OnChangedVisualState;
        Refresh();
    }

    private void SceneBuilder3_OnChangedVisualState(SceneBuilder.ChangedVisualState obj)
    {
        Refresh();
    }

    private void Refresh()
    {
        // A missing SceneBuilder instance or tree model counts as 0, which gives false.
        Value = (model?.CountPostSelected ?? 0) > 0;
    }

    private SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;
}
