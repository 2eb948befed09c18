/*
 * A serializable UI part that holds a picture path and shows that picture in loadedSmallImg.
 * Initialize wires up the buttons and redraws on every path change, so path changes redraw only
 * after it has been called. The browse button opens AttachPictureWindow, and AddAttachment checks
 * the file size and stores the path. A new path triggers Refresh, which either asks ProjectHelper
 * to download the image or unloads it. Unload frees the sprite and may destroy its texture.
 */
using System;
using amazon.lib;
using aux;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using DorviLin;

[Serializable]
public class PictureThumbnail
{
    string              _thumbnailFilePath;
    [SerializeField]
    protected Image     loadedSmallImg;
    [SerializeField]
    private Button      chooseImgBtn;
    [SerializeField]
    private Button      clearBtn;
    
    public event Action<string> OnThumbnailFilePathWasChanged;

    public string ThumbnailFilePath
    {
        get => this._thumbnailFilePath;
        set
        {
            // The comparison ignores case, so a change of case alone raises nothing. Null and
            // empty count as different values.
            if(string.Compare(this._thumbnailFilePath, value, true) == 0)
                return;

            this._thumbnailFilePath = value;
            this.OnThumbnailFilePathWasChanged?.Invoke(this._thumbnailFilePath);
        }
    }

    public virtual void ResetModel()
    {
        // Writes the field directly, so no event fires and Refresh is not called.
        this._thumbnailFilePath = string.Empty;
        Unload(this.loadedSmallImg);
    }

    public virtual void Initialize()
    {
        this.chooseImgBtn.onClick.AddListener(BrowseButtonWasClickedHandler);
        this.clearBtn?.onClick.AddListener(HandleOnClearClick);

        this.OnThumbnailFilePathWasChanged +=
            (path) =>
            {
                this.Refresh();
            };

        // Browsing is turned off on iPhone and Android players.
        bool canBrowseForPictures = !(Application.platform == RuntimePlatform.IPhonePlayer
            || Application.platform == RuntimePlatform.Android);

        this.chooseImgBtn.interactable = canBrowseForPictures;
    }
        
    public virtual void Refresh()
    {
        if(this.clearBtn != null)
            this.clearBtn.interactable = !string.IsNullOrEmpty(ThumbnailFilePath);
        
        RefreshImage(this.ThumbnailFilePath);
    }

    protected virtual void RefreshImage(string previewUrl)
    {
        if (!String.IsNullOrEmpty(previewUrl))
        {
            // The old sprite stays in place here. OnTextureLoaded swaps it when the texture
            // arrives.
            ProjectHelper.RequestToDownloadImage(previewUrl, true, FilterMode.Point, OnTextureLoaded);
            return;
        }
        
        Unload(this.loadedSmallImg);
    }
    
    private void HandleOnClearClick()
    {
        Unload(this.loadedSmallImg);
        // Setting an empty path triggers Refresh, which calls Unload again. By then the sprite is
        // already null.
        this.ThumbnailFilePath = string.Empty;
    }

    private void BrowseButtonWasClickedHandler()
    {
        if(ViewerMaster.Instance.IsLockHostDB)
        {
            MessageBoxPopup.Instance.ShowError(UserText.ErrorProjectIsLocked);
            return;
        }

        Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE);
    }
    
    protected virtual void AddAttachment(bool result, string path)
    {
        if (!result || String.IsNullOrEmpty(path))
            return;

        try
        {
            byte[]  fileBytes   =   System.IO.File.ReadAllBytes(path);
            // The whole file is read to check its length. A file over the limit, or a read that
            // throws, leaves the path unchanged.
            if(fileBytes.Length > Web.MAX_UPLOAD_SIZE)
            {
                ShowWarningAboutAttachmentSizeLimitation();
                return;
            }

            this.ThumbnailFilePath = path;
        }
        catch(System.Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    protected void ShowWarningAboutAttachmentSizeLimitation()
	{
		// The byte limit is shown in megabytes. For example, 10485760 is shown as 10.
		Trace.Warning(string.Format(UserText.AttachmentTextSizeIsLimited, Web.MAX_UPLOAD_SIZE / 1024f / 1024f));
	}
	
	protected void OnTextureLoaded(Texture t)
	{
		// Anything other than a Texture2D becomes null, so the image is unloaded and left hidden.
		ReplaceTexture(this.loadedSmallImg, t as Texture2D);
	}
	
	protected void Unload(Image img)
	{
		if(img.sprite != null)
		{
			Texture2D texture	=	img.sprite.texture;
			
			// The texture is destroyed only when UnUse returns false.
			if(!texture.UnUse())
				texture.DestroyTexture();
				
			GameObject.Destroy(img.sprite);
			img.sprite			=	null;
		}

        // The Image is disabled even when it had no sprite.
        img.enabled			=	false;
	}

	protected void ReplaceTexture(Image img, Texture2D texture)
	{		
		Unload(img);
		SetTexture(img, texture);
	}
	
	protected void SetTexture(Image img, Texture2D texture)
	{
		if(texture != null)
		{
			img.sprite      	=	texture.CreateSprite();
			img.enabled        =	true;
		}
	}
}
