/*
 * Wraps a CanvasGroup and raises OnWasChanged when interactable changes. Update polls the
 * CanvasGroup every frame, in edit mode too, so a change made directly on it is reported on the
 * next Update. The alpha and raycast properties pass straight through and raise no event.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(CanvasGroup))]
public sealed class NotifyingCanvasGroup : MonoBehaviour
{
	CanvasGroup			canvasGroup;

	public float alpha
	{
		get	=> canvasGroup.alpha;
		set => canvasGroup.alpha = value;
    }

	public bool blocksRaycasts
	{
		get	=> canvasGroup.blocksRaycasts;
		set => canvasGroup.blocksRaycasts = value;
    }

	public bool ignoreParentGroups
	{
		get	=> canvasGroup.ignoreParentGroups;
		set => canvasGroup.ignoreParentGroups = value;
    }

	public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
	{
		return this.canvasGroup.IsRaycastLocationValid(sp, eventCamera);
    }

	public event System.Action OnWasChanged;

	bool				_interactable;

	void Awake()
	{
		this.canvasGroup = this.GetComponent<CanvasGroup>();
		// Seeding the cache here keeps the first Update from raising an event.
		this._interactable = this.canvasGroup.interactable;
	}
	
	[ContextMenu("Update")]
    void Update()
    {
    	this.interactable = this.canvasGroup.interactable;
    }

    public bool interactable
    {
        get {
        	return this._interactable;
        }
        set {  
			if(this._interactable == value)
				return;

			this._interactable = value;

			// Writes the value back to the CanvasGroup before notifying, so subscribers reading it
			// see the new state.
			this.Refresh();

			if(this.OnWasChanged != null)
				this.OnWasChanged();
		}
    }

	private void Refresh()
    {
		if(this.canvasGroup == null)
			return;
			
		this.canvasGroup.interactable = this.interactable;
	} 

}
