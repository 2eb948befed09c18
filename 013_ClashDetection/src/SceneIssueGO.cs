/*
 * Issue marker base built on one Renderer: GetColor returns its material color with alpha forced
 * to 1, and visibility changes enable or disable it.
 */
using aux;
using UnityEngine;

public abstract class SceneIssueGO : SceneIssueBase
{
    [SerializeField]
    protected Renderer mRenderer;

    public override Color GetColor()
    {
        var col = mRenderer.material.color;
        col.a = 1f;
        return col;
    }

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void ToggleRenderer(bool render)
    {
        mRenderer.enabled = render;
    }
}
