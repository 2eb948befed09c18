/*
 * Shows or hides the Canvas every frame to match whether UIHelper.IsVisible reports the parent as
 * visible, in edit mode too.
 */
using aux;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Canvas))]
public sealed class CanvasSynchronizer : MonoBehaviour
{
    Canvas		canvas;
	
	void Awake()
	{
		this.canvas = this.GetComponent<Canvas>();
	}

	void OnEnable()
	{
		// A root object has no parent to follow, so the component switches itself off and Update
		// never runs.
		this.enabled = this.transform.parent != null;
	}

	void Update()
	{
		this.Synchronize();
	}

	void Synchronize()
	{
		this.canvas.enabled = UIHelper.IsVisible(this.transform.parent);
    }
}
