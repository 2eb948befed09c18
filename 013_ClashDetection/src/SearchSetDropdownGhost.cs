/*
 * An image that follows the mouse on each UpdatePositionByMouse call while IsActive is true;
 * setting IsActive to false also hides the image.
 */
using UnityEngine;
using UnityEngine.UI;

public class SearchSetDropdownGhost : MonoBehaviour
{
    [SerializeField]
    private Image view;

    private bool isActive = false;

    public void SetSize(Vector2 size)
    {
        view.rectTransform.sizeDelta = size;
    }

    public void UpdatePositionByMouse()
    {
        if (IsActive)
            transform.position = Input.mousePosition;
    }

    public bool IsActive
    {
        get { return isActive; }
        set {
            isActive = value;
            view.enabled = value;
        }
    }
}
