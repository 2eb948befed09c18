/*
 * Boolean flag that is true while the scene tree model's visual operations include at least one
 * Hide, Isolate, IsolateInTransparency or Transparent entry. Awake subscribes it to scene load,
 * scene close and visual-state changes, then computes it once.
 */
using static SceneBuilder;
using UnityEngine;

public class HasHideOrTransparencyOrIsolateOpeation
    : EventedPropertyGet<bool>
{
    public HasHideOrTransparencyOrIsolateOpeation()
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
        // Starts false so that a missing SceneBuilder instance or tree model yields false.
        bool value = false;
        if (model != null)
        {
            var ops = model.GetVisualOperations();
            // A null operation list also leaves the value false, through the ?? fallback.
            value = ops?.Exists(vop =>
            vop.Op == SceneBuilder.VisualOperationEnum.Hide ||
            vop.Op == SceneBuilder.VisualOperationEnum.Isolate ||
            vop.Op == SceneBuilder.VisualOperationEnum.IsolateInTransparency ||
            vop.Op == SceneBuilder.VisualOperationEnum.Transparent) ?? false;
        }
        Value = value;
    }

    private SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;
}
