/*
 * Sets the group's alpha from its interactable flag, 1 when it is on and 0.47 when it is off. The
 * alpha is reapplied on each OnWasChanged while the component is enabled.
 */
using UnityEngine;

[RequireComponent(typeof(NotifyingCanvasGroup))]
public sealed class NotifyingCanvasGroupLowlighter : MonoBehaviour
{
	[SerializeField]
	float					noninteractibleAlpha	= 0.47f;

	[SerializeField]
	float					interactibleAlpha		= 1f;

	NotifyingCanvasGroup	canvasGroup;
    
	void Awake()
	{
		this.canvasGroup = this.GetComponent<NotifyingCanvasGroup>();
	}

    void OnEnable()
    {
		this.canvasGroup.OnWasChanged += this.Refresh;
		// Applies the alpha at once, so it is right before any change is reported.
		this.Refresh();
    }

    void OnDisable()
    {
		this.canvasGroup.OnWasChanged -= this.Refresh;
    }

    public void Refresh()
    {
		this.canvasGroup.alpha = this.canvasGroup.interactable ? this.interactibleAlpha : this.noninteractibleAlpha;
   }
}
