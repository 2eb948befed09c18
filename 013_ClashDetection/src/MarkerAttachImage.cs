/*
 * Shows one image attachment of a marker comment as a thumbnail. Init stores the comment and asks
 * the marker API for the attachment. The reply arrives in GotTexture, which downloads the image
 * from the returned path and passes it to SetPreview, or clears the preview when no path came
 * back. The texture is registered in TextureCache and released in OnDestroy. Clicks are forwarded
 * through OnClick.
 */
using System;
using UnityEngine;
using amazon.lib;
using ui.common;
using vim;
using iGUI;
using UnityEngine.UI;
using aux;
using static ralveto.Project;
using Color = UnityEngine.Color;

public class MarkerAttachImage : MonoBehaviour, IMarkerAttachmentElement, IGotBackground
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private iGUIImage image;

	[SerializeField]
	private iGUIElement backgroundCorners;

	[SerializeField]
	private iGUIElement offlineBorder;

	[SerializeField]
	private StatusAnimator deliveredStatus;

	[SerializeField]
	private Area clickArea;

	/// <summary>
	/// Set only by Init. RefreshStatus, IsThis and commentData read it, so they expect Init to have
	/// run first.
	/// </summary>
	private vim.Marker.BaseAttachmentComment _comment;

	public iGUIElement mContainer {
		get {
			return container;
		}
	}

	public vim.Marker.Comment commentData {
		get {
			return _comment;
		}
	}

	public GameObject gObject {
		get {
			return base.gameObject;
		}
	}

	public event Action OnClick;

	public void Init(vim.Marker marker, vim.Marker.BaseAttachmentComment attach)
	{
		_comment = attach;
		vim.Marker.api.RequestAttachment(marker, attach, true, new System.Action<amazon.lib.ResultInfo,string>(GotTexture), false, null);
	}

	public void RefreshStatus()
	{
		iGUIHelper.RefreshDeliveredAndOfflineBorders(_comment, offlineBorder, deliveredStatus);
	}

	protected void Awake()
	{
		clickArea.clickCallback += delegate
		{
			if (OnClick != null)
			{
				OnClick();
			}
		};
	}

	public void SetBackground(Color color)
	{
		backgroundCorners.backgroundColor = color;
	}

	private void GotTexture(ResultInfo result, string path)
	{
		if (!string.IsNullOrEmpty(path))
		{
			ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, SetPreview);
		}
		else
		{
			SetPreview(null);
		}
	}

	private void SetPreview(Texture texture)
	{
		TextureCache.RefreshGameObjectTexture(image, texture, null);
	}

	private void OnDestroy()
	{
		TextureCache.UnuseTexture(image);
	}

	/// <summary>
	/// On a match, y is the container's unscaled absolute top. Otherwise y is 0 and the method
	/// returns false, so callers should check the result before using y.
	/// </summary>
	public bool IsThis(IAttachId attachIdToSelect, out float y)
	{
		if (attachIdToSelect.isThisMsg(_comment))
		{
			y = mContainer.getAbsoluteRectNonScaled().y;
			return true;
		}
		y = 0f;
		return false;
	}
}
