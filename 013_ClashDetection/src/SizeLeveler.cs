/*
 * While visible, sizes its own RectTransform every frame to the width of widthReferense and the
 * height of heightReferense. When a reference is null it uses the screen size instead.
 */
using UnityEngine;

public sealed class SizeLeveler : MonoBehaviour
{
    [SerializeField]
    private RectTransform widthReferense;
    [SerializeField]
    private RectTransform heightReferense;

    RectTransform			rectTransform;

	void Start()
	{
		// Set in Start, which runs before the first Update.
		this.rectTransform	=	this.transform	as RectTransform;
	}

	void Update()
	{
        if(!UIHelper.IsVisible(this.rectTransform))
            return;

        this.SynchronizeRect();
	}

    void SynchronizeRect()
    {
        // With no width reference on a 1920-pixel-wide screen, the target width is 1920.
        float 		targetWidth			=	this.widthReferense?.rect.width ?? Screen.width;
        // Resizes only when the sizes really differ, so a frame where they match changes nothing.
        if(!Mathf.Approximately(this.rectTransform.rect.width, targetWidth))
        {
		    this.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, targetWidth);
        }

        float 		targetHeight		=	this.heightReferense?.rect.height ?? Screen.height;
        if(!Mathf.Approximately(this.rectTransform.rect.height, targetHeight))
        {
            this.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);
        }
    }
}
