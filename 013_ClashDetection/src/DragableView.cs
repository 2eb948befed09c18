/*
 * A translucent Image used as the drag alias. It is placed by Repaint and handed back to its pool
 * by Release.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class DragableView : MonoBehaviour
{
	[SerializeField]
	Color backgroundColor = new Color(0f, 0f, 0f, 0.25f);

	Image imageElement;
	
	protected virtual void Awake()
	{
		this.imageElement = this.GetComponent<Image>();
	}

	protected virtual void Start()
	{
		imageElement.color			=	backgroundColor;
		// The alias does not take raycasts, so it never catches pointer events meant for whatever
		// lies under it.
		imageElement.raycastTarget	=	false;
	}

	public virtual void Repaint(string id, Vector2 position, Vector2 size)
	{
		RectTransform rt		=	transform as RectTransform;
		rt.anchoredPosition		=	position;
		rt.sizeDelta			=	size;
	}
	
	public virtual void Release()
	{
		this.Recycle(true);
	}

    void OnValidate()
    {
		if(imageElement == null)
			imageElement = this.GetComponent<Image>();

		if(imageElement != null)
			imageElement.color = backgroundColor;
    }
}
