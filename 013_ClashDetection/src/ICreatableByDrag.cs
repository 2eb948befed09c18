/*
 * Markup created by dragging: it gives a creation handle and positions itself from the drag start
 * and the image width.
 */
using UnityEngine;

public interface ICreatableByDrag
{
  markup.HandleData GetCreationHandleData();

  void SetPositionByDragStart(Vector2 start, float imgWidth);
}
