/*
 * Dims a UI group while its CanvasGroup is non-interactable. The alpha is re-applied every frame,
 * in edit mode too, so it follows interactable changes made elsewhere.
 */
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(CanvasGroup))]
public sealed class CanvasGroupLowlighter : MonoBehaviour
{
	[SerializeField] private float noninteractibleAlpha = 0.47f;
	[SerializeField] private float interactibleAlpha = 1.00f;

	private CanvasGroup canvasGroup;


	void Awake ()
	{
		canvasGroup = GetComponent <CanvasGroup>();
	}


	void Start ()
	{
		Refresh ();
	}


	void Update ()
	{
		Refresh ();
	}


	public void Refresh ()
	{
		canvasGroup.alpha = canvasGroup.interactable ? interactibleAlpha : noninteractibleAlpha;
	}
}
