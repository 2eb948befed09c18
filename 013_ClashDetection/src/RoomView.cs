/*
 * A pooled room label that the map presenter positions in its holder. Repaint sets the text, font
 * size and anchored position, and stamps the rendered frame count, which the presenter compares to
 * drop labels it did not repaint. The object name carries the id for inspection.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public sealed class RoomView : MonoBehaviour
{
    [SerializeField]
    private Text titleElement;

    public int Id { get; private set; }

    public void Repaint(int id, Vector2 position, string title, int fontSize)
    {
        Id = id;

        titleElement.text = title;
        titleElement.fontSize = fontSize;
        ((RectTransform)base.transform).anchoredPosition = position;
        UnityObjectName = title;

        WasRenderedInFrame = Time.renderedFrameCount;
    }

    public int WasRenderedInFrame { get; private set; }

    public void Release()
    {
        // Id is not reset, so the pool name below still carries the last room's id.
        this.Recycle(true);

        UnityObjectName = "Room view pool object";
    }

    private string UnityObjectName
    {
        get => base.name;
        // Example: Id 7 and "Kitchen" give "007: Kitchen".
        set => base.name = string.Format("{0:000}: {1}", Id, value);
    }
}
