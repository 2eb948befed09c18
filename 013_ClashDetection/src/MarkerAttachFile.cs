/*
 * Shows one file attachment of a marker comment as a clickable tile. Attachment data comes through
 * IInitData, which has two adapters: a CDE link in a diff comment, and a vim attachment comment.
 * Init must run first. It stores the data and fills the icon, name, size and CDE badge from it,
 * and IsThis later relies on that stored data. Hover switches the background and size label
 * colours, a click raises OnClick, and IsThis reports the tile's vertical position when it matches
 * an attachment id.
 */
using UnityEngine;
using iGUI;
using ui.common;
using System;
using aux;

public class MarkerAttachFile : iGUIStyleController, IMarkerAttachmentElement, IGotBackground
{
    /// <summary>
    /// Common view over both attachment sources, read by Init and IsThis.
    /// </summary>
    public interface IInitData
    {
        vim.Marker.Comment comment { get; }
        long? size { get; }
        string name { get; }
        string extension { get; }
        ICde IsCde();
        bool IsThis(IAttachId attachIdToSelect);
    }
    public class CdeFile : IInitData
    {
        vim.Marker.DiffComment diffCmnt;
        vim.Marker.CDELink cdeLink;
        public CdeFile(vim.Marker.DiffComment diffCmnt, vim.Marker.CDELink cdeLink)
        {
            this.diffCmnt = diffCmnt;
            this.cdeLink = cdeLink;
        }

        vim.Marker.Comment IInitData.comment => diffCmnt;

        /// <summary>
        /// CDE links carry no size, so Init leaves the size label empty.
        /// </summary>
        long? IInitData.size => null;

        string IInitData.name
        {
            get
            {
                return cdeLink.Name;
            }
        }

        string IInitData.extension
        {
            get
            {
                // Extension comes from the link's file name, without the dot, lowercased.
                return aux.TypeHelper.GetFileExtensionNoDot(cdeLink.Name).ToLower();
            }
        }

        ICde IInitData.IsCde()
        {
            return CdeHelper.GetCdeType(cdeLink);
        }

        bool IInitData.IsThis(IAttachId attachIdToSelect)
        {
            if (attachIdToSelect == null) return false;
            return attachIdToSelect.isThisMsg(diffCmnt, cdeLink);
        }
    }

    public class VimAttachmentFile : IInitData
    {
        vim.Marker.AttachmentComment attach;
        public VimAttachmentFile(vim.Marker.AttachmentComment attach)
        {
            this.attach = attach;
        }

        vim.Marker.Comment IInitData.comment => attach;

        long? IInitData.size => attach.Size;

        string IInitData.name => attach.Filename;

        string IInitData.extension
        {
            get
            {
                // Takes the extension of the first supported file type whose MIME type the
                // attachment matches; it is null when none matches. A leading dot is removed, for
                // example ".pdf" becomes "pdf".
                var ext = SerializedDataHolder.SupportedFiles.Find((sf) =>
                {
                    return MarkersHelper.IsTypeOf(attach, sf.mimeType);
                })?.ext;

                if (ext != null && ext.StartsWith("."))
                {
                    ext = ext.Substring(1);
                }
                return ext;
            }
        }

        ICde IInitData.IsCde()
        {
            // Vim attachments are never CDE, so Init hides the CDE image for them.
            return null;
        }

        bool IInitData.IsThis(IAttachId attachIdToSelect)
        {
            if (attachIdToSelect == null) return false;
            return attachIdToSelect.isThisMsg(attach);
        }
    }

    [SerializeField]
    iGUIElement container;
    public iGUIElement mContainer
    {
        get { return container; }
    }
    [SerializeField]
    private iGUIImage image;
    [SerializeField]
    private Element extLabel;
    [SerializeField]
    private Element indicator;
    [SerializeField]
    private iGUIImage cdeImage;
    [SerializeField]
    private iGUIElement background;
    [SerializeField]
    private iGUILabel fileNameLabel;
    [SerializeField]
    private iGUILabel sizeLabel;
    [SerializeField]
    private iGUIElement offlineBorder;
    [SerializeField]
     private StatusAnimator deliveredStatus;
    vim.Marker.Comment _comment;
    static Color normalLabelColor = ColorsDef.FromInt(94, 94, 94);
    static Color hoverLabelColor = Color.white;
    static Color hoverBackgroundColor = ColorsDef.FromInt(187, 211, 249);

    public event Action OnClick;
    public vim.Marker.Comment commentData
    {
        get { return _comment; }
    }

    public GameObject gObject => gameObject;

    public void SetBackground(Color color)
    {

    }

    IInitData data;
    /// <summary>
    /// Must be called before IsThis, because IsThis reads the data stored here.
    /// </summary>
    public void Init(IInitData data)
    {
        this.data = data;
        this._comment = data.comment;
        SetIcon(data.extension);

        fileNameLabel.label.text = data.name;

        var size = data.size;
        if (size.HasValue)
        {
            // Bytes are divided by 1048576 and shown with two decimals, for example 3145728
            // becomes "3.00 MB". The decimal separator follows the current culture.
            sizeLabel.label.text = string.Format("{0:0.00} MB", size.Value / 1048576f);
        }
        else
        {
            sizeLabel.label.text = string.Empty;
        }

        var cde = data.IsCde();
        // When there is no CDE the default icon is assigned, but the next line hides the image
        // anyway.
        cdeImage.image = (cde)?.GetTexture16() ?? Singleton<SerializedDataHolder>.Instance.defaultCdeIcon16;
        cdeImage.enabled = cde != null;
    }

    public void RefreshStatus()
    {
        iGUIHelper.RefreshDeliveredAndOfflineBorders(_comment, offlineBorder, deliveredStatus);
    }

    protected override void Awake()
    {
        base.Awake();
        // area comes from the base style controller, which is set up by base.Awake, so the click
        // handler is attached after it.
        area.clickCallback += onClick;
    }

    protected override void SetNormalStyle()
    {
        base.SetNormalStyle();
        // Only the alpha is cleared, which makes the background transparent in the normal state.
        // Hover replaces the whole colour.
        background.backgroundColor.a = 0f;
        sizeLabel.labelColor = normalLabelColor;
    }

    protected override void SetHoverStyle()
    {
        base.SetHoverStyle();
        background.backgroundColor = hoverBackgroundColor;
        sizeLabel.labelColor = hoverLabelColor;
    }

    private void onClick(iGUIElement elem)
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    void SetIcon(string extension)
    {
        // The icon, its colour, the short extension text and the text colour all come from one
        // lookup at 60×60 resolution.
        var fullData = Singleton<SerializedDataHolder>.Instance.filesColors.GetFullData(extension, SerializedDataHolder.IconResolutions.icon60_x_60);
        image.image = fullData.icon;
        image.backgroundColor = fullData.iconColor;
        extLabel.label.text = fullData.shortExtString.ToUpper();
        extLabel.LabelColor = fullData.extColor;
    }

    /// <summary>
    /// On a match, y is the container's absolute unscaled rect y; otherwise y is 0 and the result
    /// is false.
    /// </summary>
    public bool IsThis(IAttachId attachIdToSelect, out float y)
    {
        if (data.IsThis(attachIdToSelect))
        {
            y = mContainer.getAbsoluteRectNonScaled().y;
            return true;
        }

        y = 0;
        return false;
    }
}
