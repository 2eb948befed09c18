/*
 * Build ignores the view id and spawns a pooled copy of the prefab, whose pool Start creates.
 */
using UnityEngine;

public sealed class LevelViewBuilder : NodeViewBuilder
{
    [SerializeField]
    private LevelView prefab;

    protected override void Start()
    {
        prefab.CreatePool();
    }

    public override NodeView Build(int viewId)
    {
        return prefab.Spawn();
    }
}
