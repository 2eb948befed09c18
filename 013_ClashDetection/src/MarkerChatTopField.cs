/*
 * Fills a chat entry header from a comment with the reporter name, creation time and avatar. The
 * avatar arrives asynchronously through SetPreview, which falls back to defaultTexture. The avatar
 * texture is released through TextureCache when the object is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using services;
using iGUI;
using vim;
using static ralveto.Project;
using Color = UnityEngine.Color;

public class MarkerChatTopField : MonoBehaviour, IGotBackground
{
	[SerializeField]
	private iGUIImage avatar;

	[SerializeField]
	private iGUIElement avatarMask;

	[SerializeField]
	private iGUILabel labelWho;

	[SerializeField]
	private iGUILabel labelTime;

	[SerializeField]
	private Texture defaultTexture;

	public void Refresh(vim.Marker.Comment comment)
	{
		if (comment == null)
		{
			Debug.LogWarning("comment == null");
			return;
		}
		// A missing reporter is only logged; the user lookup and name formatting still run with
		// null.
		if (comment.Reporter == null)
		{
			Debug.LogWarning("Reporter == null");
		}
		TeamUser teamUser = Singleton<AccountController>.Instance.FindUser(comment.Reporter);
		// No download starts when no user is found, so the avatar keeps whatever texture it
		// already had.
		if (teamUser != null)
		{
			ProjectHelper.RequestToDownloadImage(teamUser.AvatarUrl, true, FilterMode.Point, SetPreview);
		}
		labelWho.label.text = MarkersHelper.GetUserName(comment.Reporter);
		labelWho.labelColor = ColorsDef.FromInt(74, 74, 74);
		labelTime.label.text = Markers2.GetTimeString(comment.Created);
	}

	public void SetBackground(Color color)
	{
		avatarMask.backgroundColor = color;
	}

	private void SetPreview(Texture texture)
	{
		TextureCache.RefreshGameObjectTexture(avatar, texture, defaultTexture);
	}

	private void OnDestroy()
	{
		TextureCache.UnuseTexture(avatar);
	}
}
