/*
 * Base for 2D issue bubbles drawn over a sheet. It places, scales, reparents and hit-tests a
 * container RectTransform, and fills an optional ID label.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public abstract class Issue2DBase : MonoBehaviour, ISheetBubble {
	[SerializeField]
	public GameObject container;

	[SerializeField]
	protected RectTransform containerRect;

	[SerializeField]
	protected RectTransform clickArea;

	[SerializeField] Text textId;
	[SerializeField] GameObject IdObject;

	public void SetPosition2D(Vector2 pos) {
		// Both anchors at pos with a zero offset pin the container's pivot to that point, given as
		// a fraction of the parent rect (0 to 1 per axis).
		containerRect.anchorMin = pos;
		containerRect.anchorMax = pos;
		containerRect.anchoredPosition = Vector2.zero;
	}

	public bool IsClicked(Vector2 pos) {
		// A hit needs the component enabled, the container active and the screen point inside
		// clickArea, which can be a different rect from the visible container.
		return enabled && container.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(clickArea, pos);
	}

	public void SetScale(float scale) {
		containerRect.localScale = new Vector3(scale, scale, scale);
	}

	public Transform containerTransform {
		get { return container.transform; }
	}

	public void CallRecycle(bool changeParent) {
		this.Recycle(changeParent);
	}

	public void EnsureParentIs(Transform targetParent) {
		// Reparents only when needed, with worldPositionStays false so that local layout values
		// are kept.
		if (container.transform.parent != targetParent)
			container.transform.SetParent(targetParent, false);
	}

	public void SetIsIDVisible(bool value)
	{
		// A missing reference is logged instead of throwing, so the caller carries on.
		if (IdObject != null) {
			IdObject.SetActive(value);
		} else {
			Debug.LogError(string.Format("Exception: trying SetIsIDVisible for {0} with null IdObject", GetType()));
		}
	}

	public void SetMarkerID(long ID) {
		if (textId != null) {
			textId.text = ID.ToString();
		} else {
			Debug.LogError(string.Format("Exception: trying to set id {0} for {1} with null textId", ID, GetType()));
		}
	}
}
