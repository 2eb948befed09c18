/*
 * Draws a pivot pin as a sphere with an optional center sphere, coloured by regular or
 * change-position mode and faded while dragged. Awake caches the transform and per-renderer
 * material instances, so Awake has to run before position or any setter is used. SetDrag and
 * SetMode store a flag and rebuild the look via RefreshState.
 */
using UnityEngine;

public class SheetPivotPin : MonoBehaviour {
	[SerializeField] Color regularColor = Color.green;
	[SerializeField] Color regularEmissionColor = Color.green;
	[SerializeField] Color changePositionColor = Color.blue;
	[SerializeField] Color changePositionEmissionColor = Color.blue;
	[SerializeField] float alphaWhenDragged = 0.3f;
	[SerializeField] Color centerSphereColorRegular = Color.green;
	[SerializeField] Color centerSphereColorChangePosition = Color.blue;
	[SerializeField] Color centerSphereEmissionColorRegular = Color.green;
	[SerializeField] Color centerSphereEmissionColorChangePosition = Color.blue;

	[System.NonSerialized]
	public Transform trf;
	public GameObject sphere;
	[SerializeField] GameObject centerSphere;
	Transform offsetTransform;
	Material sphereMaterial;
	Material centerSphereMaterial;
	bool dragged;
	bool regularMode = true;

	public Vector3 position {
		get => trf.position;
		set => trf.position = value;
	}

	void Awake() {
		trf = transform;
		// Renderer.material gives this renderer its own material instance, so colour changes do
		// not spread to other pins.
		sphereMaterial = sphere.GetComponent<Renderer>().material;
		centerSphereMaterial = centerSphere.GetComponent<Renderer>().material;
		//looks like you cannot just set these in the editor:
		sphereMaterial.renderQueue = 3200;
		centerSphereMaterial.renderQueue = 3300;
		offsetTransform = sphere.transform;
	}

	public void SetDrag(bool drag) {
		dragged = drag;
		RefreshState();
	}

	public void SetMode(bool regularMode) {
		this.regularMode = regularMode;
		RefreshState();
	}

	/// <summary>
	/// Slides the outer sphere along its local z axis, with the pin's own transform left in place.
	/// </summary>
	public void SetOffset(float offset) {
		offsetTransform.localPosition = new Vector3(0, 0, offset);
	}

	/// <summary>
	/// Example: regular mode while dragged gives regularColor with alpha 0.3 and shows the center
	/// sphere in its regular colours.
	/// </summary>
	void RefreshState() {
		var color = regularMode ? regularColor : changePositionColor;
		color.a = dragged ? alphaWhenDragged : 1f;
		sphereMaterial.color = color;
		sphereMaterial.SetColor("_EmissionColor", regularMode ? regularEmissionColor : changePositionEmissionColor);
		// The center sphere colours are only updated while it is shown.
		centerSphere.SetActive(dragged);
		if (dragged) {
			centerSphereMaterial.color = regularMode ? centerSphereColorRegular : centerSphereColorChangePosition;
			centerSphereMaterial.SetColor("_EmissionColor", regularMode ? centerSphereEmissionColorRegular : centerSphereEmissionColorChangePosition);	
		}
		//doesn't work in editor (according to docs, maybe it's our unity version)
		sphereMaterial.renderQueue = 3200;
		centerSphereMaterial.renderQueue = 3300;
	}
}
