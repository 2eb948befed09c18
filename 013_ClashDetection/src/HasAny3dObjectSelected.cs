/*
 * Boolean flag that is true while the scene tree model counts at least one selected object. Once
 * Awake subscribes it, it recomputes on scene load, scene close and each visual-state change.
 */
using static SceneBuilder;
using UnityEngine;

public class HasAny3dObjectSelected
    : EventedPropertyGet<bool>
{
    public HasAny3dObjectSelected()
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
        Value = (model?.CountSelected ?? 0) > 0;
    }

    private SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;
}
