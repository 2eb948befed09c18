/*
 * Drives a chat input panel. Awake wires the message content, the attachments menu and the send
 * button to local handlers. Picked files, camera photos and panoramas become attachments on the
 * content. Clipboard images, image edits, sending and CDE documents are handed to the owner
 * through events. Pictures are loaded, fitted to 4096 pixels, encoded into a snapshot and a
 * preview, and refused above the upload limit. The message height follows the content height,
 * clamped to an optional container set through SetMaxHeightContainer.
 */
using System;
using System.IO;
using System.Collections;
using aux;
using iGUI;
using markup.create;
using amazon.lib;
using services;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class ChatMessageController : MonoBehaviour
{
	#region Event

	/// <summary>
	/// Raised with a decoded, non-empty clipboard texture. The texture is not destroyed here after
	/// raising, so it stays with the handler.
	/// </summary>
	public event Action<Texture2D> OnTexturePasted;
	/// <summary>
	/// The int is the position of the edited attach within content.attaches, found by EditImage.
	/// </summary>
	public event Action<Texture2D, int> OnTextureEditPressed;
	public event Action OnSend;
	/// <summary>
	/// Raised when the docs menu item is clicked; attaching the links is left to the subscriber.
	/// </summary>
	public event Action OnNeedAttachCDELinks;
	/// <summary>
	/// Raised by RefreshMessageMaxHeight only when it actually resizes the message or is forced to.
	/// </summary>
	public event Action OnHeightChanged;

	#endregion
	[SerializeField] public iGUIElement container;
	[SerializeField] private iGUIElement message;
	[SerializeField] private MarkerMessageContent content;
	[SerializeField] private ui.common.Element sendButton;
	[SerializeField] private AttachmentsMenuController attachmentsController;

	/// <summary>
	/// Optional bound for the message height; while null, RefreshMessageMaxHeight returns without
	/// resizing.
	/// </summary>
	private iGUIElement maxHeightContainer;

	/// <summary>
	/// Vertical padding added around the content area height when sizing the message element.
	/// </summary>
	private const float TOP_MARGIN = 9;
	private const float BOTTOM_MARGIN = 48;

	/// <summary>
	/// Carries a pasted texture through editing: the marker it belongs to, the original texture,
	/// the edited result and the input state captured at paste time.
	/// </summary>
	public class PasteFinishTextureData
	{
		public MarkerComponent issue;
		public ITextureObject originalPastedTexture;
		public ITextureObject editedPastedTexture;
		public Data inputData;

		public PasteFinishTextureData() { }

		public PasteFinishTextureData(GUIMarkerChat.PastedTextureData pasteData, Data inputData, ReturnData returnData)
		{
			issue = pasteData.marker;
			originalPastedTexture = pasteData.texture;
			editedPastedTexture = returnData.screenShotTexture;
			this.inputData = inputData;
		}
	}

	public struct Data
	{
		public List<MarkerMessageContent.Attach> attaches;
		public string text;
		/// <summary>
		/// Left at 0 by the constructor; callers set it when the data refers to a specific attach.
		/// </summary>
		public int editedTextureIndex;
		public Data(List<MarkerMessageContent.Attach> attaches, string text)
		{
			this.attaches = attaches;
			this.text = text;
			editedTextureIndex = 0;
		}
	}

	#region Unity Event Functions

	private void Awake()
	{
		container = GetComponent<iGUIElement>();
		// The Enter key and the send button both go through OnSendClick, so OnSend is the single
		// send path.
		content.OnContentRepositioned += HandleContentRepositioned;
		content.OnEnterPressed += OnSendClick;
		content.OnEditButtonPressed += EditButtonPressed;
		attachmentsController.OnFilesClicked += GetAttachment;
		// The plain photo item uses the camera, with no auto-send and no panorama flag.
		attachmentsController.OnPhotoClicked += delegate {
			TakePhoto(false, false, true);
		};
		attachmentsController.OnPhoto360Clicked += GetPanoramaAttachment;
		attachmentsController.OnDocsClicked += GetCDEDocsAttachments;
		sendButton.clickCallback += OnSendClick;
	}

	/// <summary>
	/// Shared by all instances and reused by extensions2string, which clears it on each call.
	/// </summary>
	private static StringBuilder extensionsBuilder = new StringBuilder();
	private void Update()
	{
		// Paste needs a focused text field, left Control held and V pressed this frame. The image
		// is fetched asynchronously and arrives in OnGetClipboardImage.
		if (content.isTextFocused() && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.V))
		{
			if (iGUIHelper.IsVisible(container))
			{
				PlatformHelper.RequestClipboardGetImage(OnGetClipboardImage);
			}
		}
	}

	private void Start()
	{
		// Runs after Awake, so the menu's click events are already subscribed when it is
		// initialized.
		attachmentsController.Initialize();
	}

	#endregion

	public bool isTextFocused() { return content.isTextFocused(); }

	public void SetMaxHeightContainer(iGUIElement elem)
	{
		maxHeightContainer = elem;
	}

	/// <summary>
	/// When autoSend is true, the photo is added and OnSend fires right away. A failed or empty
	/// capture adds nothing.
	/// </summary>
	public void TakePhoto(bool autoSend, bool markAsPanorama = false, bool useCamera = true)
	{
		var OnGettingPhotoComplete = new System.Action<bool, Texture2D>(
			(r, tex) =>
			{
				AddScreenShot(r, tex, autoSend, markAsPanorama);
			});

		Singleton<PhotoTaker>.Instance.TakePhoto(OnGettingPhotoComplete, useCamera);
	}

	public void AddAttach(MarkerMessageContent.Attach attach)
	{
		content.AddAttach(attach);
	}

	public Data GetCurrentData()
	{
		// Builds a fresh list of envelopes from the content's attaches together with the current
		// text.
		return new Data(content.attaches.ConvertAll((cv) => (cv as MarkerMessageAttach).attachEnvelope), content.GetText());
	}

	public void Clear(bool disposeData) { content.Clear(disposeData); }

	public string GetText()
	{
		return content.GetText();
	}

	public void SetText(string text)
	{
		content.SetText(text);
	}

	public void SetFocusOnText()
	{
		// Focus is applied in a coroutine after a wait, not in this call.
		StartCoroutine(SetFocusOnTextRoutine());
	}

	public void UnfocusText()
	{
		StartCoroutine(UnfocusTextRoutine());
	}

	private void HandleContentRepositioned()
	{
		RefreshMessageMaxHeight(true);
	}

	public void RefreshMessageMaxHeight(bool forceRefresh = false)
	{
		if (maxHeightContainer == null)
		{
			return;
		}

		Rect absRect = maxHeightContainer.getAbsoluteRectNonScaled();
		// Counts only the part of the container below the top of the screen. For y=-100 and height
		// 600 the result is 500; for y=50 and height 600 it is 600.
		int containerHeight = Mathf.CeilToInt(absRect.y + absRect.height - Mathf.Max(absRect.y, 0f));

		// For a content area height of 100 this gives 9+100+48=157, and with a 500-pixel container
		// the new height is min(157, 500)=157.
		float maxMessageHeightFromContent = TOP_MARGIN + content.areaHeight + BOTTOM_MARGIN;
		float newHeight = Mathf.Min(maxMessageHeightFromContent, containerHeight);

		// Without forceRefresh, an unchanged height skips resizing and the event.
		if (forceRefresh || !Mathf.Approximately(message.rect.height, newHeight))
		{
			message.setHeight(newHeight);
			message.container.refreshRect();

			if (OnHeightChanged != null)
			{
				OnHeightChanged.Invoke();
			}
		}
	}

	/// <summary>
	/// Polls every 5 seconds until a container is set. After that it checks the container's y each
	/// second and refreshes the height when it moves.
	/// </summary>
	private IEnumerator CheckIfKeyboardIsOut()
	{
		while (maxHeightContainer == null)
		{
			yield return new WaitForSeconds(5f);
		}

		float lastContainerY = maxHeightContainer.getAbsoluteRectNonScaled().y;
		while (true)
		{
			float newContainerY = maxHeightContainer.getAbsoluteRectNonScaled().y;
			if (!Mathf.Approximately(lastContainerY, newContainerY))
			{
				lastContainerY = newContainerY;
				RefreshMessageMaxHeight(false);
			}
			yield return new WaitForSeconds(1f);
		}
	}

	private void GetAttachment()
	{
		Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.ISSUE_COMMENT_ATTACH);
	}

	/// <summary>
	/// Drops the first character of each extension and joins them with ';'. For example {".png",
	/// ".jpg"} gives "png;jpg", and an empty collection gives an empty string.
	/// </summary>
	private static string extensions2string(ICollection<string> extensions)
	{
		extensionsBuilder.Clear();
		
		int i = 1;
		foreach (var extension in extensions)
		{
			var extensionWithoutDot = extension.Substring(1);
			extensionsBuilder.Append(extensionWithoutDot);
			if(i < extensions.Count)
			{
				extensionsBuilder.Append(";");
			}

			i++;
		}
		
		return extensionsBuilder.ToString();
	}

	private void GetCDEDocsAttachments()
	{
		if (OnNeedAttachCDELinks != null)
		{
			OnNeedAttachCDELinks.Invoke();
		}
	}

	/// <summary>
	/// Tries the path as a picture first. If the picture attach fails, for example when too large,
	/// the path is still tried as a plain file when its extension is listed. Exceptions are logged,
	/// not rethrown.
	/// </summary>
	private void AddAttachment(bool result, string path)
	{
		if (!result || string.IsNullOrEmpty(path))
			return;

		try
		{
			var pictureAttached = IsPicture(path) && AddPicture(path);
			var fileAttached = !pictureAttached && IsFile(path) && AddFile(path);
			if (!pictureAttached && !fileAttached)
			{
				Debug.LogError("not supported attachment: " + path);
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	private void GetPanoramaAttachment()
	{
		// On iOS and Android the panorama goes through PhotoTaker with useCamera false, instead of
		// the file picker.
		if (Application.platform == RuntimePlatform.IPhonePlayer ||
			Application.platform == RuntimePlatform.Android)
		{
			TakePhoto(false, true, false);
			return;
		}

		Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddPanoramaAttachment, AttachPictureWindow.FilterMode.PICTURE);
	}

	private void AddPanoramaAttachment(bool result, string path)
	{
		if (!result || string.IsNullOrEmpty(path))
			return;

		try
		{
			// Success needs nothing more; only the failure branch logs.
			if (IsPicture(path) && AddPicture(path, true)) { }
			else
				Debug.LogError("could not add attachment: " + path);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	private bool IsPicture(string path)
	{
		// GetExtension keeps the dot, so the entries compared here must include it. Lower-casing
		// makes ".PNG" match ".png".
		var ext = System.IO.Path.GetExtension(path).ToLower();

		return SerializedDataHolder.SupportedImageFiles.Exists(delegate (SupportedImageExtensionData extData)
		{
			return extData.ext == ext;
		});
	}

	private bool IsFile(string path)
	{
		var ext = System.IO.Path.GetExtension(path).ToLower();
		return SerializedDataHolder.SupportedFiles.Exists(delegate (SupportedFileExtensionData extData)
		{
			return extData.ext == ext;
		});
	}

	private void OnGetClipboardImage(byte[] bytes)
	{
		if (bytes == null || bytes.Length == 0)
		{
			Debug.LogError("bytes null or empty");
			return;
		}

		Debug.LogWarning("bytes from clipboard " + bytes.Length);

		var texture = TextureHelper.CreateFromBytes(bytes, "OnGetClipboardImage", false, false, false, FilterMode.Bilinear, TextureWrapMode.Repeat);

		PastePicture(texture);
	}

	/// <summary>
	/// A texture with zero width or height is destroyed, and no event is raised.
	/// </summary>
	private void PastePicture(Texture2D texture)
	{
		if (texture.height == 0 || texture.width == 0)
		{
			TextureHelper.DestroyTexture(texture);
			return;
		}

		if (OnTexturePasted != null)
			OnTexturePasted(texture);
	}

	private bool AddPicture(string path, bool is360 = false)
	{
		// The source texture is released once a scaled copy replaces it, and any texture found
		// empty is destroyed before returning false.
		Texture2D sourceTexture = TextureOperations.LoadTexture(path, false);
		if (sourceTexture.height == 0 || sourceTexture.width == 0)
		{
			TextureHelper.DestroyTexture(sourceTexture);
			return false;
		}

		// If the method returns the same texture, it was within 4096x4096 and is kept.
		Texture2D scaledDownTexture = TextureOperations.FitTextureIfLarger(sourceTexture, 4096, 4096);
		if (scaledDownTexture != sourceTexture)
		{
			TextureHelper.DestroyTexture(sourceTexture);
		}

		if (scaledDownTexture.height == 0 || scaledDownTexture.width == 0)
		{
			TextureHelper.DestroyTexture(scaledDownTexture);
			return false;
		}

		var data = new SnapshotAndPreview(scaledDownTexture, true, true);
		// The limit applies to the encoded snapshot, not to the size of the file on disk.
		if (data.Snapshot.Length > Web.MAX_UPLOAD_SIZE)
		{
			TextureOperations.ShowAttachmentTooLargeMsg();
			return false;
		}

		var snapshotStream = new MemoryStream(data.Snapshot);
		var previewStream = new MemoryStream(data.Preview);
		var mime = vim.Marker.BaseAttachmentComment.Mime[1];
		var attachEnvelopeData = new vim.Marker.AttachmentComment(Singleton<AccountController>.Instance.UserEmail, mime, snapshotStream.Length,
			Path.GetFileName(path), snapshotStream, previewStream, is360);
		content.AddAttach(new MarkerMessageContent.Attach(attachEnvelopeData, MarkerMessageContent.eAttachType.IMG));
		return true;
	}

	/// <summary>
	/// The whole file is read into memory before the size check. The attach has no preview and is
	/// typed PDF whatever its extension.
	/// </summary>
	private bool AddFile(string path)
	{
		string mime = ralveto.Utils.MimeTypeFromExtension(Path.GetExtension(path).ToLower());
		byte[] rawData = File.ReadAllBytes(path);

		if (rawData.Length > Web.MAX_UPLOAD_SIZE)
		{
			TextureOperations.ShowAttachmentTooLargeMsg();
			return false;
		}

		var snapshotStream = new MemoryStream(rawData);
		var attachEnvelopeData = new vim.Marker.AttachmentComment(Singleton<AccountController>.Instance.UserEmail, mime, snapshotStream.Length,
			Path.GetFileName(path), snapshotStream, null, false);
		content.AddAttach(new MarkerMessageContent.Attach(attachEnvelopeData, MarkerMessageContent.eAttachType.PDF));
		return true;
	}

	private void AddScreenShot(bool result, Texture2D texture, bool autoSend, bool is360)
	{
		// A failed or empty capture is destroyed when present, and nothing is attached.
		if (!result || texture == null || texture.height == 0 || texture.width == 0)
		{
			if (texture != null)
			{
				TextureHelper.DestroyTexture(texture);
			}

			return;
		}

		try
		{
			var data = new SnapshotAndPreview(texture, true, true);
			if (data.Snapshot.Length > Web.MAX_UPLOAD_SIZE)
			{
				TextureOperations.ShowAttachmentTooLargeMsg();
				return;
			}

			var snapshotStream = new MemoryStream(data.Snapshot);
			var previewStream = new MemoryStream(data.Preview);
			var mime = vim.Marker.BaseAttachmentComment.Mime[1];
			var userEmail = Singleton<AccountController>.Instance.UserEmail;
			// Colons become dots, so the name has the form "photo dd.MM.yyyy HH.mm.ss.jpg".
			var dataTimeString = string.Format("{0:dd.MM.yyyy} {0:HH:mm:ss}", DateTime.Now).Replace(':', '.');
			var filename = string.Format("photo {0}.jpg", dataTimeString);
			var attachEnvelopeData = new vim.Marker.AttachmentComment(userEmail, mime, snapshotStream.Length, filename, snapshotStream, previewStream, is360);
			content.AddAttach(new MarkerMessageContent.Attach(attachEnvelopeData, MarkerMessageContent.eAttachType.PHOTO));
			if (autoSend)
			{
				OnSendClick();
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	private void EditButtonPressed(MarkerMessageContent.Attach attachEnvelope)
	{
		// Only image and photo attaches can be edited; other types are ignored.
		if (attachEnvelope.type != MarkerMessageContent.eAttachType.IMG && attachEnvelope.type != MarkerMessageContent.eAttachType.PHOTO)
		{
			return;
		}

		ShowWarningWindow(attachEnvelope);
	}

	private void ShowWarningWindow(MarkerMessageContent.Attach attachEnvelope)
	{
		// With the warning turned off, editing starts at once. Otherwise "don't remind" turns the
		// setting off and edits, "proceed" edits, and cancel does nothing.
		if (!Singleton<SettingsService>.Instance.CurrentSettings.ShowMessageAboutChatAttachImageEdition)
		{
			EditImage(attachEnvelope);
			return;
		}

		string mainMessage = UserText.ChatAttachWarningAboutResolution;
		MessageBoxPopup.Instance.ShowMessage(mainMessage, new @async.InterruptionViewParams
		{
			iconType = @async.IconTypeEnum.Warning,
			DecisionTitle1 = UserText.ChatAttachWarningDontRemind,
			DecisionReaction1 = () =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.ShowMessageAboutChatAttachImageEdition = false;
				EditImage(attachEnvelope);
			},
			DecisionTitle2 = UserText.ChatAttachWarningProceed,
			DecisionReaction2 = () =>
			{
				EditImage(attachEnvelope);
			},
			DecisionTitle3 = UserText.Cancel,
			DecisionReaction3 = () =>
			{
			},
		});
	}

	private void EditImage(MarkerMessageContent.Attach attachEnvelope)
	{
		// Matches by envelope reference. It gives -1 if the attach is no longer in the content.
		var index = content.attaches.FindIndex((a) =>
		{
			return (a as MarkerMessageAttach).attachEnvelope == attachEnvelope;
		});

		if (index == -1)
		{
			Debug.LogError("Can't get index");
			return;
		}

		var stream = ((vim.Marker.BaseAttachmentComment)attachEnvelope.attach).Data_original;

		if (stream == null || !stream.CanRead)
		{
			Debug.LogError("Can't read stream");
			return;
		}

		byte[] bytes = new byte[stream.Length];
		// Rewinds first, since earlier reads may have moved the stream position.
		stream.Position = 0;
		stream.Read(bytes, 0, bytes.Length);

		if(bytes == null || bytes.Length == 0)
		{
			Debug.LogError("bytes null or empty");
			return;
		}

		// The decoded copy is sent with the attach index, so the handler knows which attach to
		// replace.
		var texture = TextureHelper.CreateFromBytes(bytes, "EditImage", false, false, false, FilterMode.Bilinear, TextureWrapMode.Repeat);
		if (texture.height == 0 || texture.width == 0)
		{
			TextureHelper.DestroyTexture(texture);
			return;
		}

		if (OnTextureEditPressed != null)
		{
			OnTextureEditPressed.Invoke(texture, index);
		}
	}

	private void OnSendClick()
	{
		if (OnSend != null)
			OnSend.Invoke();
	}

	private IEnumerator SetFocusOnTextRoutine()
	{
		// A zero-second wait delays the focus call to a later frame.
		yield return new WaitForSeconds(0);
		content.SetFocusOnText();
	}

	/// <summary>
	/// Unfocuses first, then clears the text on a further frame.
	/// </summary>
	private IEnumerator UnfocusTextRoutine()
	{
		yield return new WaitForSeconds(0);
		content.UnfocusText();
		yield return new WaitForSeconds(0);
		content.SetText(string.Empty);
	}
}
