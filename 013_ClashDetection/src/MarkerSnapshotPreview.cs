/*
 * Displays a snapshot image for a marker or one of its comments, with optional markups drawn over
 * it and pan/zoom gestures. Refresh and ShowOnlySnapshot clear the view, request an image path
 * from the api, and then download the texture. Two staleness checks drop late results. The first
 * compares the captured issue and comment with the current ones. The second compares a request id
 * that Clear increments. SetPreview sizes the image, fits it, and unpacks markups at the texture's
 * pixel size. Gestures are switched through a flag set fed by visibility and image-loaded state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using markup;
using ui.common;
using UnityEngine;
using GalnotroNs;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

[RequireComponent(typeof(iGUIElement))]
public class MarkerSnapshotPreview : MonoBehaviour
{
    [SerializeField]
    iGUIElement container;
    [SerializeField]
    public iGUIImage image;
    [SerializeField]
    private ui.common.Element indicator;
    [SerializeField]
    private iGUIElement imageContainer;
    [SerializeField]
    private iGUIElement noImagePanel;
    [SerializeField]
    private ui.common.Element noImageCaption;
    [SerializeField]
    private markup.RegularMarkupsView markups;
    [SerializeField]
    private GestureSystem gestureSystem;
    [SerializeField]
    private ImageGestureHandler imgGestures;

    /// <summary>
    /// These are indices into gestureEnableFlags. COUNT is the number of flags.
    /// </summary>
    private enum eGestureEnableFlags
    {
        SelfVisible,
        ImgLoaded,
        COUNT
    }

    /// <summary>
    /// Its OnChanged state is passed to gestureSystem.SetActive, so gestures follow visibility and
    /// whether an image is loaded.
    /// </summary>
    private FlagsAllTrue gestureEnableFlags;

    private MarkerComponent lastIssue;
    private vim.Marker.Comment lastComment;
    /// <summary>
    /// This is incremented by every Clear. A download callback whose captured id no longer matches
    /// is ignored.
    /// </summary>
    private int imageRequestId;

    private IMarkupsPack vimMarkups2Show;
    private IEnumerable<IGestureHandler> guiBlockers;

    /// <summary>
    /// This is the right-side margin kept so later horizontal position checks reuse it.
    /// </summary>
    private int marginRight;
    public event Action<Vector2> doubleClick;

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        set
        {
            container.enabled = value;
            // Visibility is mirrored into the SelfVisible flag.
            gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, value, false);
        }
    }

    public void SetGuiBliockers(IEnumerable<IGestureHandler> guiBlockers)
    {
        // The blockers are copied, so later changes to the caller's sequence are not picked up
        // until this is called again.
        this.guiBlockers = new List<IGestureHandler>(guiBlockers);
        RefreshGestureSystem();
    }

    private void RefreshGestureSystem()
    {
        // imgGestures is always placed first, followed by any GUI blockers.
        var allHandlers = new List<IGestureHandler>();
        allHandlers.Add(imgGestures);
        if(guiBlockers != null)
        {
            foreach(var gestureHandler in guiBlockers)
            {
                allHandlers.Add(gestureHandler);
            }
        }
        gestureSystem.Refresh(allHandlers);
    }

    public ImageGestureHandler.ImgProps GetProps()
    {
        return imgGestures.GetProps();
    }

    void Awake()
    {
        markups.Init(MarkupsViewDecorator.TextureType.Default);
        if (container == null)
        {
            Debug.LogError("container == null:" + aux.UnityHelpers.FullName(gameObject.transform));
        }
        noImageCaption.Title = aux.UserText.MessageNoScreenshot;

        // This runs before gestureEnableFlags exists, since it only touches the gesture handler
        // list.
        RefreshGestureSystem();

        gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
        // Both flags start false, so gestures stay off until the preview is shown and an image has
        // loaded.
        gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false, false);
        gestureEnableFlags.OnChanged += state =>
        {
            gestureSystem.SetActive(state, true);
        };

        imgGestures.OnDoubleClick += OnDoubleClick;
    }

    private void OnDoubleClick()
    {
        if (doubleClick != null)
        {
            doubleClick(Input.mousePosition);
        }
    }

    public void SetMarginFromRight(int margin)
    {
        marginRight = margin;

        noImageCaption.setMargin(new RectOffset(0, marginRight, 0, 0));
        if (Visible)
            CheckForBetterHorisontalPosition(marginRight);
    }

    private void CheckForBetterHorisontalPosition(int marginFromRight)
    {
        // The right bound is the screen width minus the margin and another 6 px.
        imgGestures.CheckForBetterHorisontalPosition(0f, aux.UnityHelpers.ui3ScreenWidth - marginFromRight - 6);
    }

    private Rect lastFitRect = Rect.zero;
    /// <summary>
    /// Passing Rect.zero means SetPreview falls back to a plain Fit.
    /// </summary>
    public void Refresh(MarkerComponent issue, IMarkupsPack vimMarkups, vim.Marker.Comment comment)
    {
        Refresh(issue, vimMarkups, comment, Rect.zero);
    }

    public void Refresh(MarkerComponent issue, IMarkupsPack vimMarkups, vim.Marker.Comment comment, Rect fitRect)
    {
        Clear();
        ToggleBackgrounds(true);
        ToggleIndicator(true);
        vimMarkups2Show = vimMarkups;
        lastFitRect = fitRect;

        lastIssue = issue;
        lastComment = comment;

        var localMarker = lastIssue;
        var localComment = lastComment;
        // The check compares references. If another Refresh or ShowOnlySnapshot has replaced the
        // issue or comment, this result is dropped.
        Action<amazon.lib.ResultInfo, string, string, int> callback = (result, path, backgroundName, backgroundType) =>
        {
            if(lastIssue != localMarker || lastComment != localComment)
            {
                return;
            }
            ToggleIndicator(false);
            GotTexture(result, path);
        };
        RequestSnapshot(issue, comment, false, callback);
    }

    public static void RequestSnapshot(MarkerComponent issue, vim.Marker.Comment comment, bool small, Action<amazon.lib.ResultInfo, string, string, int> callback)
    {
        // A null comment requests the issue's own snapshot. Otherwise the comment's snapshot is
        // requested.
        if (comment == null)
        {
            api.RequestSnapshot(issue.data, false, callback, null);
        }
        else
        {
            api.RequestSnapshot(issue.data, comment, false, callback, null);
        }
    }

    /// <summary>
    /// This loads a comment's attachment image with no markups and no fit rect.
    /// </summary>
    public void ShowOnlySnapshot(MarkerComponent issue, vim.Marker.MarkupsComment comment)
    {
        Clear();
        ToggleBackgrounds(true);
        ToggleIndicator(true);

        vimMarkups2Show = null;
        lastFitRect = Rect.zero;

        lastIssue = issue;
        lastComment = comment;

        var localMarker = lastIssue;
        var localComment = lastComment;
        Action<amazon.lib.ResultInfo, string> callback = (result, path) =>
        {
            if (lastIssue != localMarker || lastComment != localComment)
            {
                return;
            }
            ToggleIndicator(false);
            GotTexture(result, path);
        };
        api.RequestAttachment(issue.data, comment, false, callback, false, null);
    }

    /// <summary>
    /// This shows the no-image panel instead of the image container.
    /// </summary>
    public void ShowNoIssueSnapshot()
    {
        Clear();
        ToggleBackgrounds(false);
    }

    /// <summary>
    /// This turns gestures off and invalidates in-flight downloads through imageRequestId. It also
    /// hides the image, markups and loading indicator.
    /// </summary>
    public void Clear()
    {
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false, false);
        imageRequestId++;
        SetPreview(null);
        markups.Visible = false;
        markups.Clear();
        vimMarkups2Show = null;
        ToggleIndicator(false);
    }

    void GotTexture(amazon.lib.ResultInfo result, string path)
    {
        // An empty path shows the no-image panel. Otherwise the indicator stays on while the
        // texture downloads.
        if (string.IsNullOrEmpty(path))
        {
            ToggleBackgrounds(false);
            SetPreview(null);
        }
        else
        {
            ToggleIndicator(true);
            var requestId = imageRequestId;
            aux.ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, texture =>
            {
                if (requestId != imageRequestId)
                {
                    return;
                }
                OnRequestComplete(texture);
            });
        }
    }

    private void ToggleBackgrounds(bool showImage)
    {
        noImagePanel.setEnabled(!showImage);
        imageContainer.setEnabled(showImage);
    }

    void OnRequestComplete(Texture texture)
    {
        ToggleIndicator(false);
        SetPreview(texture);
        // Gestures are enabled only when a texture arrived. A null texture also shows the no-image
        // panel.
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, texture != null, false);
        if (texture == null)
        {
            noImagePanel.setEnabled(true);
        }
    }

    void ToggleIndicator(bool visible)
    {
        if (indicator != null)
        {
            indicator.setEnabled(visible);
        }
    }

    void SetPreview(Texture texture)
    {
        aux.TextureCache.RefreshGameObjectTexture(image, texture, null);
        if (texture != null)
        {
            // The image is sized to the texture's pixel dimensions before fitting.
            image.setWidth(texture.width);
            image.setHeight(texture.height);
            bool fitted = false;
            // A fit rect is used once and then reset to zero, so later textures use a plain Fit.
            if (lastFitRect.width != 0f && lastFitRect.height != 0f)
            {
                imgGestures.FitHandler(lastFitRect);
                lastFitRect = Rect.zero;
            }
            else{
                imgGestures.Fit();
            }

            if (vimMarkups2Show != null)
            {
                // Markups are unpacked at the texture's size and shown only when the list is
                // non-empty. Otherwise they are cleared and hidden.
                var markupsList = vimMarkups2Show.Unpack(new Vector2(texture.width, texture.height));
                if (markupsList.Any())
                {
                    markups.Refresh(markupsList, null, imgGestures.GetRect());
                    markups.Visible = true;
                    CheckForBetterHorisontalPosition(marginRight);
                    fitted = true;
                }
            }

            if (!fitted)
            {
                markups.Clear();
                markups.Visible = false;
            }
        }
    }

    /// <summary>
    /// Each frame, the markups are kept aligned with the image rect as gestures pan and zoom it.
    /// </summary>
    void Update()
    {
        SetImageRect();
    }

    private void SetImageRect()
    {
        if (!Visible || !markups.Visible)
        {
            return;
        }
        var rect = imgGestures.GetRect();
        markups.SetImageRect(rect);
    }

    void OnDestroy()
    {
        aux.TextureCache.UnuseTexture(image);
    }

    /// <summary>
    /// Zoom and fit requests are ignored while the gesture system is inactive, for example before
    /// an image has loaded.
    /// </summary>
    public void ZoomIn()
    {
        if (!gestureSystem.IsActive)
            return;

        imgGestures.ZoomIn();
    }

    public void ZoomOut()
    {
        if (!gestureSystem.IsActive)
            return;

        imgGestures.ZoomOut();
    }

    public void Fit(Rect rect)
    {
        if (!gestureSystem.IsActive)
            return;

        imgGestures.FitHandler(rect);
        SetImageRect();
    }
}
