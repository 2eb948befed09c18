/*
 * Small stamp badge whose caption text and stroke share one colour; Visible shows or hides its
 * whole GameObject.
 */
using UnityEngine;
using UnityEngine.UI;


public class StampView : MonoBehaviour
{
    
    [SerializeField]
    private Image StampStroke;
    [SerializeField]
    private Text StampCaption;

    public bool Visible
    {
        get
        {
            // activeSelf ignores parent objects, so this can be true while an inactive parent
            // hides the stamp.
            return gameObject.activeSelf;
        }
        set
        {
            gameObject.SetActive(value);
        }
    }

    public void Refresh(string caption, Color color)
    {
        StampCaption.text = caption;
        StampCaption.color = color;
        StampStroke.color = color;
    }

}
