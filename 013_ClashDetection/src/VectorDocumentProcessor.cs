/*
 * Wraps a native document-render plugin through P/Invoke and runs almost every native call on one
 * background worker thread. Callers add work with threadAddTask, which keeps a list ordered by
 * priority; the worker runs the head task and hands its callback to MainThreadActions so results
 * come back on the main thread. Textures used as render targets are reference-counted per instance
 * id, so a replaced or resized texture is destroyed only after its queued renders finish. Opened
 * documents are kept in a three-tier cache: active and retained, recently dropped in a small LRU,
 * and scheduled for disposal on the worker. The same queue serves screenshots, text extraction,
 * document listing, preview rendering and a multi-document PDF export. Tasks are accepted only
 * between Open and Close; before Open, threadAddTask drops them silently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using aux;
using JetBrains.Annotations;
using loader;
using markup;
using DorviLin;
using RTL;
using UnityEngine;
using static ralveto.Project;
using vim;
using Debug = UnityEngine.Debug;
using Object = System.Object;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;
using GalnotroNs;

/// <summary>
/// Skips the runtime's security stack walk on every native call made from this class.
/// </summary>
[SuppressUnmanagedCodeSecurity]
public sealed class VectorDocumentProcessor
{
    /// <summary>
    /// Scratch buffer shared by every ConvertRTL callback; it grows when a longer string arrives
    /// and never shrinks, and it is static because the native library calls back into a static
    /// method.
    /// </summary>
    private static byte[] BufferForRTL = new byte[1024];

    private const string PDFRenderPlugin = "PDFRenderPlugin";

    /// <summary>
    /// Thumbnail size handed to Lib_Init in Init.
    /// </summary>
    private const int SheetThumbWidth = 224;

    private const int SheetThumbHeight = 175;

    /// <summary>
    /// Fetches the render-event function pointer, records the fonts folder and reads the screen
    /// sizes once, then re-reads them on resolution or DPI changes. The worker thread and Lib_Init
    /// are not started here; Open does that.
    /// </summary>
    public VectorDocumentProcessor()
    {
        // Runs on the constructing thread before Lib_Init has run on the worker; IssuePluginEvent
        // later passes this pointer to GL.IssuePluginEvent.
        renderEventFuncPtr = GetRenderEventFunc();

        // Font files are later found by Path.Combine on this folder in LoadFont.
        markupsFontsPath = Platform.StreamingAssetsPathStatic;

        // Fills ViewportSize, UiViewportSize and UiViewportScale before any texture is requested,
        // so AcquireMarkupTexture never sees a zero size on first use.
        AcquireTextures();
        // The lambda discards the event argument; every resolution change only re-reads the
        // current screen sizes.
        Events.Subscribe<ResolutionChange>(r => AcquireTextures());
        RetinaSupport.OnUiDPIScaleWasChanged += AcquireTextures;
    }

    #region dlls

    [DllImport("PDFRenderPlugin")]
    private static extern IntPtr GetRenderEventFunc();

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_Init(int previewWidth, int previewHeight,
        GetClockTickDelegate getclocktickfunc, ConvertRTLDelegate rtlConvertFunc, LogFuncDelegate logFunc);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_Deinit();

    [DllImport("PDFRenderPlugin")]
    private static extern IntPtr Lib_GetRenderBufferPixelsPtr(IntPtr renderBuffer);

    /// <summary>
    /// done is written back by the native side; callers loop with DoContinueRender until it becomes
    /// true.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_Render(IntPtr renderBuffer, ref ImageBufferParams bufparams, [Out] [In] ref bool done);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_ClearBuffer(IntPtr renderBuffer, ref ImageBufferParams bufparams);

    /// <summary>
    /// Called twice by DoDumpPageSegments: once with a null destination to learn the point count,
    /// then with a pinned array of that size.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_DumpPageSegments(IntPtr handle, IntPtr dstSegmentPoints,
        [Out] [In] ref int segmentPointsCount);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetPageExtents(IntPtr handle,
        [Out] [In] ref float width, [Out] [In] ref float height);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetPageExtentsByIndex(IntPtr docHandle, int pageIdx,
        [Out] [In] ref float width, [Out] [In] ref float height);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_OpenPage(IntPtr handle, int pageNumber, [Out] [In] ref IntPtr pageHandle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_ClosePage(IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_CloseDocument(IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_ClearMarkup(IntPtr page, IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_CreateMarkup(IntPtr page, int markupType, [Out] [In] ref IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_DestroyMarkupPage(IntPtr page);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_ChangeMarkupOrder(IntPtr page, IntPtr handle, int pos);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_RenderMarkups(IntPtr renderBuffer, ref ImageBufferParams bufparams);

    [DllImport("PDFRenderPlugin")]
    private static extern unsafe int Lib_RenderMarkupsArray(ImageBufferParams* bufparams, IntPtr* renderBuffer, int count);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_CreateMarkupPage(float ratio, [Out] [In] ref IntPtr page);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_AcquireMarkupsRenderBuffer([Out] [In] ref IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_AcquireDocRenderBuffer([Out] [In] ref IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_UpdateMarkup(IntPtr page, IntPtr handle, IntPtr markupData);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetTextExtents(IntPtr page, IntPtr markupData, [Out] [In] ref float width, [Out] [In] ref float height);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetTextLineExtents([In] IntPtr argUtf8String, float fontSize, int style, [Out] [In] ref float width, [Out] [In] ref float height);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_ContinueRender(IntPtr renderBuffer, [Out] [In] ref bool done);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_BlitImageBuffer(IntPtr renderBuffer, int dx, int dy);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_BlitTwoImageBuffers(IntPtr renderBuffer1, IntPtr renderBuffer2, int dx, int dy);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetViewportsCount(IntPtr hPage, [Out] [In] ref int count);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetViewportData([In] IntPtr hPage, int idx,
        [Out] [In] ref DocumentViewport documentViewportDataPtr);

    /// <summary>
    /// docType comes back as an int and is cast to DocumentType; the return value is cast to
    /// OpenResultCode by DoParse.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_Parse([In] IntPtr pathStringPtr, [Out] [In] ref IntPtr handle,
        [Out] [In] ref int pagesCount, [Out] [In] ref int docType);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_RenderPreviewAndOCR([In] IntPtr handle, int rotation,
        [In] IntPtr thumbPathStringPtr, [In] IntPtr previewOCRpathStringPtr, [In] IntPtr sheetNameStringPtr);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetPageLabel([In] IntPtr handle, [In] IntPtr sheetNameStringPtr);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_LoadFont(TextStyle style, [In] IntPtr dataPtr);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_LoadFontFromFile(TextStyle style, [In] IntPtr fileNameStrPtr);

    #region Render To Preview/PNG

    /// <summary>
    /// Fills the buffers inside the pinned RenderToPngParams with PNG bytes and reports how many
    /// bytes of each are valid.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_RenderToPngWithPreview(
        [In] IntPtr parameters,
        [Out] [In] ref int resultLength,
        [Out] [In] ref int resultPreviewLength);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_RenderMarkupsToBuffer(
        [In] IntPtr parameters,
        float pageWidth,
        float pageHeight,
        bool convertRGBA2BGRA);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_MakePreviewAndEncodeToPNG(
        [In] IntPtr parameters,
        [Out] [In] ref int resultLength,
        [Out] [In] ref int resultPreviewLength);

    #endregion

    #region Text Selection

    /// <summary>
    /// Same two-call pattern as segment dumping: a null buffer returns the needed size in buf_size.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_GetPageTextUtf8(IntPtr hpage, IntPtr text_utf8, [Out] [In] ref int buf_size);

    [DllImport("PDFRenderPlugin")]
    public static extern int Lib_GetBboxesOfTextSelections(IntPtr hpage, IntPtr selections, IntPtr dstBboxes);

    #endregion

    #region Export Markups

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_CreateDocument([Out] [In] ref IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_ImportPage(
        IntPtr handleDst, int dstPageIdx, IntPtr handleSrcDoc, IntPtr handleSrcDwfPage, IntPtr srcPath, int srcPageIdx,
        int rotation, [Out] [In] ref int pageIdx);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_ImportMarkups(IntPtr handleDst, int dstPageIdx, float aspect, IntPtr markupsArrayPtr);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_SaveDocument(IntPtr handle, IntPtr fileName);

    #endregion

    #region Export Raster Image to PDF

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_CreatePage(IntPtr handleDoc, int idx, float width, float height,
        [Out] [In] ref IntPtr handlePage);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_InsertImageIntoPage(
        IntPtr handle, float left, float top, float width, float height, IntPtr data);

    #endregion

    #region Vector Shapes

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_CreatePDFPathFromSVG(IntPtr contentStrPtr, ref PathObject pdfPathObject);

    [DllImport("PDFRenderPlugin")]
    private static extern int Lib_DestroyPDFPath(IntPtr handle);

    #endregion

    #endregion

    /// <summary>
    /// One texture per document texture type; AcquireTexture replaces an entry when the requested
    /// size changes.
    /// </summary>
    private readonly Dictionary<DocumentTextureType, Texture2D> documentTexturesByTypes =
        new Dictionary<DocumentTextureType, Texture2D>();

    /// <summary>
    /// Markup textures sized in native pixels (ViewportSize), one per
    /// MarkupsViewDecorator.TextureType.
    /// </summary>
    private readonly Dictionary<MarkupsViewDecorator.TextureType, Texture2D> texturesByTypes =
        new Dictionary<MarkupsViewDecorator.TextureType, Texture2D>();

    /// <summary>
    /// Last native size seen by AcquireTextures, so OnViewportResized fires only on a real change
    /// and not on every DPI or resolution event.
    /// </summary>
    private Vector2Int _prevViewportSize;

    private readonly IntPtr renderEventFuncPtr;

    /// <summary>
    /// Reused target for raster screenshots in RenderTilesToTexture; recreated only when the
    /// requested size differs.
    /// </summary>
    private Texture2D screenShotTex;

    #region Shapes SVG

    private const string svgClashBackground =
        "<svg width=\"30\" height=\"30\" viewBox=\"0 0 30 30\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\">\r\n    <path d=\"M30 27C30 28.5 28.5 30 27 30L3.00004 30C1.50004 30 3.81881e-05 28.5 3.80688e-05 27L3.03734e-05 3C0.000116375 1.5 1.34318 -0.000193468 3.00003 0C4.49999 0.000175184 25.5 -1.62817e-05 27 3.02464e-06C28.5 2.23309e-05 30 1.50001 30 3L30 27Z\" fill=\"#CC2929\"/>\r\n    </svg>";

    private const string svgClash =
        "<svg width=\"18\" height=\"18\" viewBox=\"0 0 18 18\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\">\r\n    <path d=\"M5.5 5.5H1.5V16.5H12.5V5.5H5.5ZM5.5 5.5V12.5H16.5V1.5H5.5V5.5ZM6.5 6.5V11.5H11.5V6.5H6.5Z\" stroke=\"white\" stroke-width=\"1.5\"/>\r\n    </svg>";

    private const string svgPinBackground =
        "<svg width=\"34\" height=\"30\" viewBox=\"0 0 34 30\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\">\r\n    <path d=\"M22 25L17 30L12 25H3.00004C1.50004 25 3.81881e-05 23.5 3.80688e-05 22L3.83128e-05 3C0.000124314 1.5 1.34318 -0.000190443 3.00004 3.04335e-06C4.5 0.000178208 29.5 -1.79506e-05 31 0C32.5001 2.0662e-05 34 1.50001 34 3V22C34 23.5 32.5001 25 31 25L22 25Z\" fill=\"#CC2929\"/>\r\n    </svg>";

    private const string svgPin2d =
        "<svg width=\"24\" height=\"9\" viewBox=\"0 0 24 9\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\">\r\n    <path d=\"M2.5 5.5L2.09443 4.86912L0.552481 5.86037L2.34703 6.23424L2.5 5.5ZM9.5 1L9.65297 0.265765L9.35256 0.203179L9.09443 0.369116L9.5 1ZM21.5 3.5L21.9056 4.13088L23.4475 3.13963L21.653 2.76576L21.5 3.5ZM14.5 8L14.347 8.73424L14.6474 8.79682L14.9056 8.63088L14.5 8ZM2.90557 6.13088L9.90557 1.63088L9.09443 0.369116L2.09443 4.86912L2.90557 6.13088ZM9.34703 1.73424L21.347 4.23424L21.653 2.76576L9.65297 0.265765L9.34703 1.73424ZM21.0944 2.86912L14.0944 7.36912L14.9056 8.63088L21.9056 4.13088L21.0944 2.86912ZM14.653 7.26576L2.65297 4.76576L2.34703 6.23424L14.347 8.73424L14.653 7.26576Z\" fill=\"white\"/>\r\n    </svg>";

    private const string svgPin3d =
        "<svg width=\"22\" height=\"21\" viewBox=\"0 0 22 21\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\">\r\n    <path d=\"M8.5 12.5L8.5 1.5M8.5 12.5L1.5 16.5M8.5 12.5L20.5 15.5M8.5 1.5L1.5 6L1.5 16.5M8.5 1.5L20.5 4.5L20.5 15.5M1.5 16.5L13 19.5L20.5 15.5\" stroke=\"white\" stroke-width=\"1.5\"/>\r\n    </svg>";

    #endregion Shapes SVG

    /// <summary>
    /// Raised on the thread that handles the resolution or DPI event, and only when the native
    /// pixel size changed.
    /// </summary>
    public event Action OnViewportResized;

    /// <summary>
    /// Native screen size in device pixels, which can differ from UiViewportSize when UI scaling is
    /// active.
    /// </summary>
    private Vector2Int ViewportSize { get; set; }

    public float UiViewportScale { get; private set; }

    public Vector2Int UiViewportSize { get; private set; }

    #region Internal thread

    /// <summary>
    /// Pending worker tasks, kept sorted by Priority ascending and first-in-first-out within one
    /// priority; every access takes a lock on the list itself.
    /// </summary>
    private readonly LinkedList<Task> tasksList = new LinkedList<Task>();

    private Thread thread;

    /// <summary>
    /// Auto-reset, so each Set releases the worker from at most one WaitOne; it is set on every new
    /// task and once more by threadStop.
    /// </summary>
    private readonly AutoResetEvent threadNewTaskEvent = new AutoResetEvent(false);

    /// <summary>
    /// Read by the worker loop on every iteration; cleared by threadStop to end the loop.
    /// </summary>
    private bool isThreadRunning;

    private const int DocumentsCountToStoreInCache = 3;

    /// <summary>
    /// Holds up to three recently dropped documents before they are disposed, in addition to any
    /// number of active ones.
    /// </summary>
    private readonly Cache cache = new Cache(DocumentsCountToStoreInCache);
    /// <summary>
    /// Keyed by text, font size and style; GetTextWidth fills it on the calling thread, and the
    /// hundred-entry LRU drops the least recently read width first.
    /// </summary>
    private readonly DictionaryLRU<TextWidthCacheKey, float> textWidthCache = new DictionaryLRU<TextWidthCacheKey, float>(100);

    /// <summary>
    /// Gate for threadAddTask and IssuePluginEvent: set by Open and cleared by Close.
    /// </summary>
    private bool bLibInitialized;

    private static string markupsFontsPath;

    /// <summary>
    /// Updated from screen changes in OnScreenChanged; only while it is true does the worker run
    /// OverlayTiles tasks.
    /// </summary>
    private bool Is3DViewActive { get; set; }

    #endregion

    /// <summary>
    /// A unit of worker work plus an optional main-thread callback and its queue priority.
    /// </summary>
    public class Task
    {
        /// <summary>
        /// Lower values run first; OverlayTiles tasks are additionally held back while the 3D view
        /// is inactive.
        /// </summary>
        public enum Priority
        {
            Default = 0,
            LinkedSheetView = 1,
            OverlayTiles = 2,
        }
        
        /// <summary>
        /// Runs on the worker thread; if it throws, the exception is logged and the callback is not
        /// queued.
        /// </summary>
        public readonly Action work;
        
        /// <summary>
        /// Queued to MainThreadActions after work returns normally; null means no callback.
        /// </summary>
        public readonly Action callback;

        public readonly Priority priority;

        public Task(Action work, Action callback = null, Priority priority = Priority.Default)
        {
            this.work = work;
            this.callback = callback;
            this.priority = priority;
        }
    }

    /// <summary>
    /// Per-markup record handed to the native library by pinning, so field order is the layout the
    /// plugin reads; a C# struct without StructLayout is laid out sequentially.
    /// </summary>
    public struct MarkupData
    {
        public EMarkupType markupType;
        public float left;
        public float top;
        public float width;

        public float height;
        public float rotation;

        public int fillColor;
        public float strokeThinkness;
        public int strokeColor;
        public int strokeType;
        public int startType;
        public int endType;
        public float arrowSize;
        public float startX;
        public float startY;
        public float endX;
        public float endY;

        public float calloutX;
        public float calloutY;
        public bool calloutHasBorder;

        /// <summary>
        /// Holds one of the TextAlignment constants.
        /// </summary>
        public int textColor;
        public int textAlignment;
        public float textSize;
        public float textMargins;
        public TextStyle textStyle;
        /// <summary>
        /// Raw text bytes for text markups.
        /// </summary>
        public byte[] textString;

        /// <summary>
        /// Flat coordinate list for polyline, polygon and pen markups.
        /// </summary>
        public float[] points;

        /// <summary>
        /// Native markup handle produced by DoCreateMarkup.
        /// </summary>
        public IntPtr handle;
    }

    /// <summary>
    /// Selects the slot in documentTexturesByTypes; Compare gives a second document texture that
    /// lives beside the default one.
    /// </summary>
    public enum DocumentTextureType
    {
        Default,
        Compare,
    }

    /// <summary>
    /// Queues plugin event 1 on the render thread; reads _instance directly, so before the first
    /// Instance access, before Open or after CloseInstance it does nothing.
    /// </summary>
    public static void IssuePluginEvent()
    {
        if (_instance != null && _instance.bLibInitialized)
            GL.IssuePluginEvent(_instance.renderEventFuncPtr, 1);
    }

    /// <summary>
    /// Textures drawn into by the plugin are BGRA32; every document and markup texture is created
    /// through here.
    /// </summary>
    public static Texture2D NewTextureCompatibleWithPDFRender(int width, int height, bool mipmaps = false)
    {
        return TextureHelper.CreateEmpty("VecDocProcessor", width, height, TextureFormat.BGRA32, mipmaps, true, true);
    }

    #region MarkupManager

    #region MarkupManager wrapper

    /// <summary>
    /// Creates a BGRA texture, optionally clears it, uploads it and registers a TextureData under
    /// its instance id so AsyncRender and CancelRender can find it later.
    /// </summary>
    public Texture2D AcquireNewTexture(int width, int height, bool fillWithZero = false, bool mipmaps = false)
    {
        var textureData = NewTextureCompatibleWithPDFRender(width, height, true);

        if (fillWithZero)
        {
            // Must happen before Apply below, because Apply with makeNoLongerReadable drops the
            // CPU-side copy.
            textureData.FillZero();
        }
        
        // After this the texture is GPU-only; the plugin writes to it through the native pointer
        // captured in TextureData.
        textureData.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        var instanceId = textureData.GetInstanceID();
        // Instance ids are unique while the object lives, so a repeat here only happens if the
        // same texture is registered twice; the existing entry is kept.
        if (!textureReferenceData.TryGetValue(instanceId, out _))
           textureReferenceData.Add(instanceId, new TextureData(textureData));
       
        return textureData;
    }

    /// <summary>
    /// Scales the UI-space size by UiViewportScale and truncates; for example 800x600 at scale 2
    /// requests a 1600x1200 texture.
    /// </summary>
    public Texture2D AcquireDocumentTexture(DocumentTextureType docType, Vector2 uiViewportSize)
    {
        var desiredSize = uiViewportSize * UiViewportScale;
        return AcquireTexture(docType, new Vector2Int((int)desiredSize.x, (int)desiredSize.y));
    }

    /// <summary>
    /// Returns the cached texture for this type while it still matches ViewportSize; otherwise
    /// cancels the old one and creates a zero-filled replacement.
    /// </summary>
    public Texture2D AcquireMarkupTexture(MarkupsViewDecorator.TextureType textureType)
    {
        if (!texturesByTypes.TryGetValue(textureType, out var texture) ||
            texture.width != ViewportSize.x || texture.height != ViewportSize.y)
        {
            // The old texture is destroyed only after any queued renders on it have released their
            // references.
            if (texture != null)
                CancelRender(texture);
            
            texture = AcquireNewTexture(ViewportSize.x, ViewportSize.y, true);
            texturesByTypes[textureType] = texture;
            // Point filtering keeps the one-to-one pixel mapping of the native-size texture.
            texture.filterMode = FilterMode.Point;
        }
        
        return texture;
    }

    /// <summary>
    /// Same replace-on-resize rule as AcquireMarkupTexture, but the new texture is not zero-filled.
    /// </summary>
    private Texture2D AcquireTexture(DocumentTextureType textureType, Vector2Int desiredSize)
    {
        if (!documentTexturesByTypes.TryGetValue(textureType, out var texture) ||
            texture.width != desiredSize.x || texture.height != desiredSize.y)
        {
            if (texture != null)
                CancelRender(texture);

            texture = AcquireNewTexture(desiredSize.x, desiredSize.y);
            documentTexturesByTypes[textureType] = texture;
        }

        return texture;
    }

    #endregion

    #region ReferenceCounting

    /// <summary>
    /// Reference data per texture instance id; entries are removed when TextureData reports that
    /// destruction has started.
    /// </summary>
    private readonly Dictionary<int, TextureData> textureReferenceData = new Dictionary<int, TextureData>();

    /// <summary>
    /// Returns null with a warning when the texture was not created by AcquireNewTexture or has
    /// already been removed.
    /// </summary>
    private TextureData AddReference(Texture texture)
    {
        if (!textureReferenceData.TryGetValue(texture.GetInstanceID(), out var textureData))
        {
            Debug.LogWarning("TextureData not found!");
            return null;
        }

        textureData.AddReference();
        return textureData;
    }

    /// <summary>
    /// Called from main-thread task callbacks; drops the map entry once the last reference of a
    /// cancelled texture is gone.
    /// </summary>
    private void RemoveReference(TextureData textureData)
    {
        if (textureData.RemoveReference())
            textureReferenceData.Remove(textureData.InstanceId);
    }

    /// <summary>
    /// Marks the texture cancelled so pending tokens turn invalid; it is destroyed now if nothing
    /// references it, otherwise by the last RemoveReference.
    /// </summary>
    public void CancelRender(Texture texture)
    {
        if (!textureReferenceData.TryGetValue(texture.GetInstanceID(), out var textureData))
        {
            Debug.LogWarning("TextureData not found!");
            return;
        }

        if (textureData.Cancel())
            textureReferenceData.Remove(textureData.InstanceId);
    }

    #endregion

    #region Async Render Methods

    /// <summary>
    /// Ties one queued render to the frame number it was issued with, so work can tell whether it
    /// has been superseded.
    /// </summary>
    public class RenderToken
    {
        private readonly TextureData _td;

        public int ThisFrame { get; }

        /// <summary>
        /// False once a newer render was queued for the same texture or the texture was cancelled.
        /// </summary>
        public bool IsValid => _td.IsValid(ThisFrame);

        /// <summary>
        /// Set by the render work when it has nothing left to draw; AsyncRenderWithContinuation
        /// stops re-queuing then.
        /// </summary>
        public bool Done { get; set; }

        public RenderToken(TextureData td, int thisFrame)
        {
            _td = td;
            ThisFrame = thisFrame;
        }
    }

    /// <summary>
    /// Queued at OverlayTiles priority, so it waits until the 3D view is active and then runs after
    /// all Default and LinkedSheetView tasks ahead of it.
    /// </summary>
    public void AsyncRenderQueued(Action renderTask, Action callback)
    {
        threadAddTask(renderTask, callback, Task.Priority.OverlayTiles);
    }
    
    /// <summary>
    /// One-shot render: a texture reference is held from now until the main-thread callback drops
    /// it, so the texture cannot be destroyed mid-render.
    /// </summary>
    public int AsyncRender(Action<RenderToken> renderTask, [NotNull] Texture texture)
    {
        var td = AddReference(texture);

        // If the texture's last queued frame was 4, this token gets 5; a later call makes it 6 and
        // this token's IsValid turns false.
        var thisFrame = td.IncrementFrame();

        var token = new RenderToken(td, thisFrame);

        threadAddTask(() =>
        {
            renderTask.Invoke(token);
        }, () => RemoveReference(td));

        // The returned frame number lets callers compare against later tokens for the same
        // texture.
        return token.ThisFrame;
    }

    /// <summary>
    /// Repeats renderTask on the worker until the token reports Done or becomes invalid, re-queuing
    /// itself after each run so other tasks of the same or higher priority interleave.
    /// </summary>
    public int AsyncRenderWithContinuation(Action<RenderToken> renderTask, [NotNull] Texture texture, Task.Priority priority = Task.Priority.Default)
    {
        var td = AddReference(texture);

        var thisFrame = td.IncrementFrame();

        var token = new RenderToken(td, thisFrame);

        // Shared by the work and callback closures of every run in the chain.
        var done = true;

        // Declared before assignment so the action below can call it to re-queue itself.
        Action addTask = null;

        var action = new Action(() =>
        {
            renderTask.Invoke(token);

            // A superseded or cancelled token ends the chain just like a finished one.
            done = token.Done || !token.IsValid;

            if (!done)
                addTask();
        });

        var callback = new Action(() =>
        {
            // Only a run that ended the chain releases the reference taken above; earlier runs
            // leave it held.
            if (done)
                RemoveReference(td);
        });

        // Every run goes back into the list at its own priority, behind tasks of equal priority
        // already queued.
        addTask = () => { threadAddTask(action, callback, priority); };

        addTask();

        return thisFrame;
    }

    #endregion

    #region Markups methods

    /// <summary>
    /// Runs on the calling thread, not the worker; 10 by 10 gives an aspect ratio of 1.
    /// </summary>
    public IntPtr CreateMarkupPage()
    {
        DoCreateMarkupPage(out var pageHandle, 10.0f, 10.0f);
        return pageHandle;
    }

    /// <summary>
    /// Synchronous native call on the calling thread; throws if the library reports failure.
    /// </summary>
    public IntPtr AcquireMarkupsRenderBuffer()
    {
        DoAcquireMarkupsRenderBuffer(out var handle);
        return handle;
    }

    /// <summary>
    /// Synchronous native call on the calling thread; throws if the library reports failure.
    /// </summary>
    public IntPtr AcquireDocRenderBuffer()
    {
        DoAcquireDocRenderBuffer(out var handle);
        return handle;
    }

    /// <summary>
    /// Destruction is queued so it runs in order with other worker tasks that may still use the
    /// page.
    /// </summary>
    public void AsyncDestroyMarkupPage(IntPtr pageHandle)
    {
        threadAddTask(() => { DoDestroyMarkupPage(pageHandle); });
    }

    #endregion

    #endregion MarkupManager

    #region Internal thread methods

    /// <summary>
    /// Refreshes the UI size, UI scale and native size from UnityHelpers; the UI values are always
    /// updated, while the resize event fires only when the native size changed.
    /// </summary>
    private void AcquireTextures()
    {
        UiViewportSize = new Vector2Int(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
        UiViewportScale = UnityHelpers.ui3Scale;
        ViewportSize = new Vector2Int(UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight);

        if (_prevViewportSize == ViewportSize)
            return;

        _prevViewportSize = ViewportSize;
        OnViewportResized?.Invoke();
    }

    #region Markups public methods

    /// <summary>
    /// Vector sheets are rendered and encoded by the native library; other sheets are opened as
    /// tiled images and composed on the GPU first.
    /// </summary>
    public void AsyncCreateScreenshot(Sheet sheet, string path,
        SheetScreenshotParams scrshotParams, Action<SnapshotAndPreview> callback)
    {
        if (sheet.IsVector())
        {
            AsyncCreateScreenshot(path, sheet.PageNumber, scrshotParams, sheet.Rotation, callback);
        }
        else
        {
            AsyncCreateScreenshot(sheet, TiledImage.Open(path), scrshotParams, callback);
        }
    }

    /// <summary>
    /// Everything runs on the worker: the document is taken from the cache or opened, the page is
    /// rendered with markups into raw-sized buffers, and the encoded PNG prefixes are copied out
    /// for the main-thread callback.
    /// </summary>
    private void AsyncCreateScreenshot(string path, int pageIdx,
        SheetScreenshotParams scrshotParams, int rotation, Action<SnapshotAndPreview> callback)
    {
        byte[] pngData = null;
        byte[] pngPreviewData = null;

        threadAddTask(
            () =>
            {
                // On failure the work returns early and the callback still runs, receiving null
                // arrays.
                if (GetDocument(path, out VectorDocumentData.ScopeGuard scopeGuard) != OpenResultCode.Success)
                    return;

                int res;
                byte[] imageBuffer;
                byte[] previewBuffer;
                var pngDataLength = 0;
                var pngPreviewDataLength = 0;

                using (scopeGuard)
                {
                    // A page index outside the document leaves pngData null as well.
                    if (!scopeGuard.Data.GetPage(pageIdx, out var pageDesc))
                        return;

                    // Sized as raw 4-byte pixels, an upper bound the native encoder writes the PNG
                    // into; a 1024x768 image reserves 3,145,728 bytes.
                    imageBuffer = new byte[scrshotParams.ImageWidth * scrshotParams.ImageHeight * 4];

                    previewBuffer = new byte[
                        scrshotParams.SnapshotWidth * scrshotParams.SnapshotHeight * 4];
                    var renderParams = new RenderToPngParams
                    {
                        page = pageDesc.Handle,
                        x = (int) scrshotParams.Offset.x,
                        y = (int) scrshotParams.Offset.y,
                        zoom = scrshotParams.Zoom,
                        rotation = rotation,
                        markups = scrshotParams.Markups,
                        imageWidth = scrshotParams.ImageWidth,
                        imageHeight = scrshotParams.ImageHeight,
                        previewWidth = scrshotParams.SnapshotWidth,
                        previewHeight = scrshotParams.SnapshotHeight,
                        buffer = imageBuffer,
                        previewBuffer = previewBuffer
                    };

                    // The struct, including its two array references, is pinned for the duration
                    // of the call; the buffers are read back after the guard is disposed.
                    using (var pinnedParams = new Pinned<RenderToPngParams>(renderParams))
                    {
                        res = Lib_RenderToPngWithPreview(pinnedParams.NativeAddress,
                                    ref pngDataLength, ref pngPreviewDataLength);
                    }
                }

                // The failure is logged on the main thread but the copy below still runs with
                // whatever lengths the library reported.
                if (res != 0)
                    UnityDispatcher.BeginInvoke(() => 
                        Debug.LogWarningFormat($"Render to PNG with preview returned error {res}")
                    );

                // Only the first pngDataLength bytes of the big buffer hold encoded data.
                pngData = new byte[pngDataLength];
                Array.Copy(imageBuffer, pngData, pngDataLength);

                pngPreviewData = new byte[pngPreviewDataLength];
                Array.Copy(previewBuffer, pngPreviewData, pngPreviewDataLength);
            },
            () =>
            {
                callback(new SnapshotAndPreview(pngData, pngPreviewData));
            });
    }

    /// <summary>
    /// Fits the tiled page into the image, applies Zoom and Offset, picks a mip level, requests
    /// each visible tile and hands drawing to RenderTilesToTexture, which adds markups and encodes
    /// on the worker.
    /// </summary>
    private void AsyncCreateScreenshot(Sheet sheet, TiledImage tiles,
        SheetScreenshotParams scrshotParams, Action<SnapshotAndPreview> callback)
    {
        var sheetGuid = sheet.sheet.guid;
        var pageWidth = tiles.width;
        var pageHeight = tiles.height;
        var imgWidth = scrshotParams.ImageWidth;
        var imgHeight = scrshotParams.ImageHeight;

        // Fit-to-image scale times the requested zoom; a 4000x3000 page in a 1000x1000 image at
        // Zoom 1 gives min(0.25, 0.333) = 0.25, so the page covers 1000x750 screen pixels.
        var pageToScreenZoom = Math.Min((float) imgWidth / pageWidth, (float) imgHeight / pageHeight) *
                               scrshotParams.Zoom;
        var scrWidth = pageWidth * pageToScreenZoom;
        var scrHeight = pageHeight * pageToScreenZoom;

        // The page is centred in the image and then shifted by Offset; Offset.y enters with the
        // opposite sign, so positive y moves the page up.
        var pageToScreenRectLeft = (imgWidth - scrWidth) / 2 + scrshotParams.Offset.x;
        var pageToScreenRectTop = (imgHeight - scrHeight) / 2 + -scrshotParams.Offset.y;

        // The same relation inverted: with zoom 0.25 a 1000-pixel-wide image shows 4000 page
        // pixels.
        var visibleWidth = imgWidth / pageToScreenZoom;
        var visibleHeight = imgHeight / pageToScreenZoom;
        // Visible page region measured in page pixels, starting from the centred position and
        // shifted against the offset.
        var visibleRectLeft = (pageWidth - visibleWidth) / 2 - scrshotParams.Offset.x / pageToScreenZoom;
        var visibleRectTop = (pageHeight - visibleHeight) / 2 - -scrshotParams.Offset.y / pageToScreenZoom;
        var visibleRectRight = visibleRectLeft + visibleWidth;
        var visibleRectBottom = visibleRectTop + visibleHeight;

        //Now select appropriate mip level

        var mipIdx = Math.Min((int)(1f / pageToScreenZoom) / 2, 2);

        // mipIdx is (int)(1/zoom)/2 capped at 2: zoom 1 gives mip 0, zoom 0.5 gives mip 1, zoom
        // 0.25 or less gives mip 2, so this mip's tile covers 1, 2 or 4 times its pixel size.
        var mipSize = 1 << mipIdx;

        var mip = tiles.mip[mipIdx];

        var tileSizeWithoutBorders = tiles.tileSize;
        // Stored tiles carry borderSize extra pixels on each side; the fractions below locate the
        // content area inside a tile texture.
        var tileSize = tiles.tileSize + 2 * tiles.borderSize;
        var tileBorderAsFraction = tiles.borderSize / (float) tileSize;
        var tileContentAsFraction = 1 - tileBorderAsFraction;

        // Page pixels covered by one tile at this mip; dividing by it turns the visible rectangle
        // into tile units, where the integer part is a tile index and the fraction is a position
        // within the tile.
        float mipTileSize = mipSize * tileSizeWithoutBorders;
        visibleRectTop /= mipTileSize;
        visibleRectBottom /= mipTileSize;
        visibleRectLeft /= mipTileSize;
        visibleRectRight /= mipTileSize;

        var rows = mip.row;

        // The +1 includes a partially visible last tile; both ends are clamped to the mip's grid.
        var fromTileRow = Math.Max((int) visibleRectTop, 0);
        var toTileRow = Math.Min((int) visibleRectBottom + 1, rows.Count);

        var fromTileCol = Math.Max((int) visibleRectLeft, 0);
        var toTileCol = Math.Min((int) visibleRectRight + 1, rows[0].tileId.Count);

        // Clamped to the page edge after the tile range was chosen, so the last tile's source
        // width stops at the page content.
        visibleRectRight = Math.Min(visibleRectRight, pageWidth / mipTileSize);
        visibleRectBottom = Math.Min(visibleRectBottom, pageHeight / mipTileSize);

        // Screen pixels covered by one tile at this mip.
        var screenMipSize = mipTileSize * pageToScreenZoom;

        // Each visible tile gets exactly one slot; RenderTilesToTexture waits until all are
        // filled.
        var totalTilesToBeRendered = (toTileRow - fromTileRow) * (toTileCol - fromTileCol);
        var tasks = new DrawTileTasks.Task[totalTilesToBeRendered];
        
        // No vector page and no rotation: the native library later only draws markups over the
        // composed raster image and encodes it.
        var parameters = new RenderToPngParams
        {
            page = IntPtr.Zero,
            x = (int) scrshotParams.Offset.x,
            y = (int) scrshotParams.Offset.y,
            zoom = scrshotParams.Zoom,
            rotation = 0,
            markups = scrshotParams.Markups,
            imageWidth = imgWidth,
            imageHeight = imgHeight,
            previewWidth = scrshotParams.SnapshotWidth,
            previewHeight = scrshotParams.SnapshotHeight,
        };

        var drawTileTasks = new DrawTileTasks
        {
            tasks = tasks,
            parameters = parameters,
            pageWidth = pageWidth,
            pageHeight = pageHeight,
            sheetGuid = sheetGuid
        };
        
        for (var r = fromTileRow; r < toTileRow; r++)
        {
            var row = rows[r];
            for (var c = fromTileCol; c < toTileCol; c++)
            {
                // Source rectangle in tile texture fractions, starting no earlier than the border
                // so bordering pixels are not sampled.
                var leftSrc = Math.Max(tileBorderAsFraction, visibleRectLeft - c);
                var topSrc = Math.Max(tileBorderAsFraction, visibleRectTop - r);

                var widthSrc = Math.Min(visibleRectRight - c, tileContentAsFraction) - leftSrc;
                var heightSrc = Math.Min(visibleRectBottom - r, tileContentAsFraction) - topSrc;

                // Screen offset of this tile's top-left corner relative to the page's screen
                // origin.
                var a = c * screenMipSize;
                var b = r * screenMipSize;

                // Destination is clipped to the image's left and top edges.
                var leftDst = Math.Max(0, pageToScreenRectLeft + a);
                var topDst = Math.Max(0, pageToScreenRectTop + b);

                // Destination width stops at whichever comes first: this tile's end, the page's
                // screen extent or the image's right edge.
                var widthDst = Math.Min(pageToScreenRectLeft + Math.Min(a + screenMipSize, scrWidth),
                                   imgWidth) - leftDst;
                var heightDst = Math.Min(pageToScreenRectTop + Math.Min(b + screenMipSize, scrHeight),
                                    imgHeight) - topDst;

                // Read before the callback is created so each callback captures its own tile id.
                var tileId = row.tileId[c];
                
                // Fills slots in arrival order via loadedCounter rather than grid order; drawing
                // does not depend on slot order because each slot carries its own rectangles.
                Action<LocalTexture> callback2 = texture =>
                {
                    tasks[drawTileTasks.loadedCounter++] = new DrawTileTasks.Task
                    {
                        dstRect = new Rect(leftDst, imgHeight - topDst, widthDst, -heightDst),
                        srcRect = new Rect(leftSrc, topSrc + heightSrc, widthSrc, -heightSrc),
                        tex = texture,
                        tileId = tileId
                    };

                    // The tiled image is closed once the last requested tile has arrived.
                    if (drawTileTasks.loadedCounter == totalTilesToBeRendered)
                        tiles.Close();
                };

                LSingleton<TilesTextureCache>.Instance.GetTexture(tiles, sheetGuid, tileId, callback2);
            }
        }

        // Drawing happens in a coroutine on the main thread because it needs GPU calls; it starts
        // immediately and polls for the tile loads.
        Platform.Instance.StartCoroutine(RenderTilesToTexture(drawTileTasks, callback));
    }

    /// <summary>
    /// Waits until every tile slot is filled, composes them into a render texture, reads the pixels
    /// back, then queues markup drawing and PNG encoding on the worker.
    /// </summary>
    private IEnumerator RenderTilesToTexture(DrawTileTasks drawTileTasks, Action<SnapshotAndPreview> callback)
    {
        // With zero visible tiles the loop exits at once and an empty background is encoded.
        while (drawTileTasks.loadedCounter < drawTileTasks.tasks.Length)
            yield return new WaitForEndOfFrame();

        var totalOutputParams = drawTileTasks.parameters;
        var snapshotWidth = totalOutputParams.imageWidth;
        var snapshotHeight = totalOutputParams.imageHeight;
        var viewportSize = new Vector2Int(snapshotWidth, snapshotHeight);

        // The previously active render texture is saved and restored after the read-back so other
        // rendering is not disturbed.
        var renderTexture = TextureHelper.GetRenderTexture("VectorDocumentProcessor RenderTilesToTexture",
            true, viewportSize.x, viewportSize.y);
        var prevRT = RenderTexture.active;
        RenderTexture.active = renderTexture;
        // Pixel-space projection with the origin at the bottom-left, matching the flipped
        // rectangles built for each tile.
        var matrix = Matrix4x4.Ortho(0.0f, viewportSize.x, 0.0f, viewportSize.y, -1.0f, 1.0f);
        GL.LoadIdentity();
        GL.LoadProjectionMatrix(matrix);

        // Areas not covered by tiles keep this clear colour.
        GL.Clear(false, true, aux.TypeHelper.RGBAToColor(unchecked((int) 0xE5E5E5FF)));
        foreach (var task in drawTileTasks.tasks)
        {
            // A tile whose texture failed to load is skipped and leaves background showing.
            if (task.tex != null)
                Graphics.DrawTexture(task.dstRect, task.tex.texture, task.srcRect, 0, 0, 0, 0);
        }
        // Each tile is released from the shared cache once drawn, whether or not its texture
        // loaded.
        foreach (var task in drawTileTasks.tasks)
        {
            LSingleton<TilesTextureCache>.Instance.UnloadTexture(drawTileTasks.sheetGuid, task.tileId);
        }

        // Recreated only on a size change; RGBA32 so the raw bytes match the RGBA-to-BGRA
        // conversion requested below.
        if (screenShotTex == null || screenShotTex.width != viewportSize.x || screenShotTex.height != viewportSize.y)
        {
            screenShotTex =
                TextureHelper.CreateEmpty("VecDocProcessor", viewportSize.x, viewportSize.y, TextureFormat.RGBA32,
                    false, true, false);
        }

        // Copies from the active render texture into the CPU-side texture; this must happen before
        // the active target is restored.
        screenShotTex.ReadPixels(new Rect(0f, 0f, viewportSize.x, viewportSize.y), 0, 0, false);
        RenderTexture.active = prevRT;
        renderTexture.DiscardContents();
        TextureHelper.ReleaseRenderTexture(renderTexture);

        var pageWidth = drawTileTasks.pageWidth;
        var pageHeight = drawTileTasks.pageHeight;

        var parameters = drawTileTasks.parameters;
        // Raw RGBA pixels become the input buffer; the native side draws markups onto them and
        // writes the PNG into the same buffer.
        parameters.buffer = screenShotTex.GetRawTextureData();
        parameters.previewBuffer = new byte[parameters.previewWidth * parameters.previewHeight * 4];
        
        byte[] pngData = null;
        byte[] pngPreviewData = null;

        threadAddTask(() =>
            {
                int pngDataLength = 0, pngPreviewDataLength = 0;
                
                using (var pinnedParams = new Pinned<RenderToPngParams>(parameters))
                {
                    // The last argument asks the library to swap the RGBA bytes into the BGRA
                    // order it works in before drawing markups.
                    Lib_RenderMarkupsToBuffer(pinnedParams.NativeAddress, pageWidth, pageHeight, true);
                    Lib_MakePreviewAndEncodeToPNG(
                       pinnedParams.NativeAddress, ref pngDataLength, ref pngPreviewDataLength);
                }
                
                // As in the vector path, only the reported prefix of each buffer is copied out.
                pngData = new byte[pngDataLength];
                Array.Copy(parameters.buffer, pngData, pngDataLength);

                pngPreviewData = new byte[pngPreviewDataLength];
                Array.Copy(parameters.previewBuffer, pngPreviewData, pngPreviewDataLength);
            },
            () => { callback(new SnapshotAndPreview(pngData, pngPreviewData)); }
        );
    }

    #endregion

    #region shapes

    /// <summary>
    /// Each shape is built from its SVG once and reused; see GetShape.
    /// </summary>
    public Shape ClashShape => GetShape(svgClash);

    public Shape ClashBackgroundShape => GetShape(svgClashBackground);
    
    public Shape PinBackgroundShape => GetShape(svgPinBackground);
    
    public Shape Pin2dShape => GetShape(svgPin2d);
    
    public Shape Pin3dShape => GetShape(svgPin3d);

    /// <summary>
    /// Caches shapes by their SVG text; the lock makes concurrent first requests create only one
    /// native path per string.
    /// </summary>
    private Shape GetShape(string svgDocumentString)
    {
        Shape shape;
        lock (shapes)
        {
            if (!shapes.TryGetValue(svgDocumentString, out shape))            {
                shape = new Shape(svgDocumentString);
                shapes.Add(svgDocumentString, shape);
            }
        }

        return shape;
    }
    
    private readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>();

    /// <summary>
    /// Called from Cleanup on the worker before Lib_Deinit, so each native path is destroyed while
    /// the library is still initialised.
    /// </summary>
    private void DisposeShapes()
    {
        lock (shapes)
        {
            foreach (var kvp in shapes)
            {
                kvp.Value.Dispose();
            }

            shapes.Clear();
        }
    }

    #endregion

    /// <summary>
    /// Default and LinkedSheetView tasks always run; OverlayTiles tasks run only while the 3D view
    /// is active.
    /// </summary>
    private bool ShouldProcessTaskWithPriority(Task.Priority priority)
    {
        return Is3DViewActive || priority < Task.Priority.OverlayTiles;
    }

    /// <summary>
    /// Debug aid listing each pending task's delegate target and priority.
    /// </summary>
    private void DumpTasks()
    {
        var sb = new StringBuilder("Dump Tasks:\n");
        foreach (var item in tasksList)
        {
            sb.AppendLine($"task: {item.work.Target} priority: {item.priority}");
        }
        
        Debug.Log(sb);
    }

    /// <summary>
    /// Inserts the task after the last queued task whose priority is not higher, keeping the list
    /// sorted and FIFO per priority; with [Default, LinkedSheetView, OverlayTiles] a new
    /// LinkedSheetView task lands before OverlayTiles.
    /// </summary>
    private void threadAddTask(Action func, Action callback = null, Task.Priority priority = Task.Priority.Default)
    {
        // Before Open or after Close the task is dropped and its callback never runs.
        if (_instance == null || !bLibInitialized)
            return;

        var t = new Task(func, callback, priority);
        
        lock (tasksList)
        {
            var node = tasksList.Last;
            while (node != null && priority < node.Value.priority)
                node = node.Previous;
            
            // Reached when every queued task has a higher priority, or the list is empty, so the
            // new task goes first.
            if (node == null)
                tasksList.AddFirst(t);
            else
                tasksList.AddAfter(node, t);
        }

        // Wakes the worker if it is blocked in WaitOne.
        threadNewTaskEvent.Set();
    }

    /// <summary>
    /// Runs at most one task per call; because the list is sorted, a held-back OverlayTiles head
    /// means every remaining task is OverlayTiles, and the worker then sleeps until the next Set.
    /// </summary>
    private void threadStep()
    {
        try
        {
            LinkedListNode<Task> foundTask = null;
            
            lock (tasksList)
            {
                if (tasksList.Count > 0)
                {
                    var first = tasksList.First;
                    if (ShouldProcessTaskWithPriority(first.Value.priority))
                    {
                        foundTask = first;
                        // Removed under the lock so a concurrent threadAddTask cannot see it while
                        // it runs.
                        tasksList.RemoveFirst();
                    }
                }
            }

            if (foundTask != null)
            {
                var task = foundTask.Value;
                // Runs outside the lock so other threads can keep adding tasks during long native
                // work.
                task.work();
                // Only reached if work returned normally; a throwing task skips its callback.
                if (task.callback != null)
                    MainThreadActions.Add(task.callback);
            }
            else
            {
                // Also the path taken when the list is empty; threadStop sets the event to release
                // this wait so the loop can see isThreadRunning turn false.
                threadNewTaskEvent.WaitOne();
            }
        }
        catch (Exception e)
        {
            // Catching here keeps the worker loop alive after any task failure.
            Debug.Log($"VectorDocumentProcessor thread: {e}");
        }
    }

    /// <summary>
    /// Runs on the worker thread before any task, so every native call that needs an initialised
    /// library comes after it in the queue order.
    /// </summary>
    private void Init()
    {
        // The three callbacks are static fields so the delegates stay reachable while the library
        // holds them.
        Lib_Init(SheetThumbWidth, SheetThumbHeight, clockTickCallback, convertRTLCallback, logCallback);
    }

    /// <summary>
    /// Shapes are disposed before Lib_Deinit, on the same worker thread that created the library
    /// state.
    /// </summary>
    private void Cleanup()
    {
        DisposeShapes();
        Lib_Deinit();
    }

    /// <summary>
    /// Body of the worker thread: initialise, run steps until stopped, tear down, then clear thread
    /// so threadStop knows it finished.
    /// </summary>
    private void threadLoop()
    {
        Debug.Log("Started VDP threadLoop");

        Init();

        while (isThreadRunning)
        {
            threadStep();
        }

        Cleanup();
        // threadStop polls this field; clearing it is the completion signal.
        thread = null;
    }

    /// <summary>
    /// isThreadRunning is set before Start so the loop cannot check it before it becomes true.
    /// </summary>
    private void threadStart()
    {
        thread = new Thread(threadLoop);
        isThreadRunning = true;
        // A background thread does not keep the process alive on exit.
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Flags the loop to stop, wakes it, waits in 100 ms steps until threadLoop has finished
    /// Cleanup, then closes the event.
    /// </summary>
    private void threadStop()
    {
        if (!isThreadRunning)
            return;

        isThreadRunning = false;
        threadNewTaskEvent.Set();

        while (thread != null)
            Thread.Sleep(100);

        // Closed only after the worker exited, so no WaitOne or Set by the worker can run on a
        // closed handle.
        threadNewTaskEvent.Close();
    }

    #endregion

    #region singleton

    /// <summary>
    /// Also read by threadAddTask and IssuePluginEvent; Close clears it so later tasks are
    /// rejected.
    /// </summary>
    private static VectorDocumentProcessor _instance;

    /// <summary>
    /// Creates the processor on first access; it accepts tasks only after Open.
    /// </summary>
    public static VectorDocumentProcessor Instance => _instance ?? (_instance = new VectorDocumentProcessor());

    /// <summary>
    /// Close already clears _instance; clearing it again here covers the same field.
    /// </summary>
    public static void CloseInstance()
    {
        if (_instance != null)
        {
            _instance.Close();
            _instance = null;
        }
    }

    /// <summary>
    /// Starts the worker if needed, opens the task gate, queues the default font loads and starts
    /// tracking whether the current screen shows 3D.
    /// </summary>
    public void Open()
    {
        if (thread == null)
            threadStart();

        // Must be true before LoadDefaultFonts, whose loads go through threadAddTask.
        bLibInitialized = true;
        LoadDefaultFonts();
        Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenChanged;
    }

    /// <summary>
    /// Keeps Is3DViewActive in step with the UI so OverlayTiles work is released or held back.
    /// </summary>
    private void OnScreenChanged(ScreensEnum prev, ScreensEnum curr)
    {
        Is3DViewActive = FeaturesController.Has3DInUI(curr);
    }

    /// <summary>
    /// Pending tasks are discarded without their callbacks, new tasks are rejected, then the worker
    /// is stopped and runs Cleanup.
    /// </summary>
    private void Close()
    {
        lock (tasksList)
        {
            tasksList.Clear();
        }

        // Cleared before threadStop so any task added while waiting is rejected by threadAddTask.
        _instance = null;
        threadStop();
        bLibInitialized = false;
    }

    #endregion

    #region Fonts

    /// <summary>
    /// On Android the font is read through WWW with a busy wait and the bytes are passed to the
    /// library; elsewhere the file path is passed; in both cases loading runs on the worker.
    /// </summary>
    private void LoadFont(TextStyle style, string name)
    {
        try
        {
            var fileName = Path.Combine(markupsFontsPath, name);
            if (Application.platform == RuntimePlatform.Android)
            {
                byte[] buf;
                using (var www = new WWW(fileName))
                {
                    // Blocks the calling thread until the read completes.
                    while (!www.isDone)
                    {
                    }

                    buf = www.bytes;
                }

                aux.TypeHelper.LogTask("REV-13769, below is replacement for www");
                threadAddTask(() => { DoLoadFont(style, buf); });
            }
            else
            {
                // A failure inside the native load throws on the worker and is logged by
                // threadStep, not by the catch below.
                threadAddTask(() => { DoLoadFontFromFile(style, fileName); });
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Two files are registered for Regular and one for CondensedBold; they load in this order on
    /// the worker.
    /// </summary>
    private void LoadDefaultFonts()
    {
        LoadFont(TextStyle.Regular, "NotoSansUI-Regular.ttf");
        LoadFont(TextStyle.Regular, "NotoSansCJK-Regular.ttc");
        LoadFont(TextStyle.CondensedBold, "NotoSans-SemiCondensedBold.ttf");
    }

    #endregion

    #region Library call wrappers public

    /// <summary>
    /// Document cache with three tiers: active documents (retained by users), recently dropped
    /// documents in an LRU, and documents scheduled for disposal on the worker; each lookup revives
    /// a document from any tier.
    /// </summary>
    public class Cache
    {

        public int RecentlyUsedDocumentsCount { get; }

        private readonly DictionaryLRU<string, VectorDocumentData> _recentlyUsedDocs;

        private readonly Dictionary<string, VectorDocumentData> _activeDocuments =
            new Dictionary<string, VectorDocumentData>();

        private readonly List<VectorDocumentData> _docsSheduledForDispose = new List<VectorDocumentData>();

        public Cache(int recentlyUsedDocumentsCount)
        {
            // Only zero is rejected here; a negative count fails in DictionaryLRU's Capacity
            // setter.
            if (recentlyUsedDocumentsCount == 0)
                throw new ArgumentException("Parameter should be greater than 0");

            RecentlyUsedDocumentsCount = recentlyUsedDocumentsCount;
            _recentlyUsedDocs = new DictionaryLRU<string, VectorDocumentData>(recentlyUsedDocumentsCount);

            // Every tier is cleared when a project unloads.
            LoadedProject.OnProjectDidUnloaded += Clear;
        }

        /// <summary>
        /// Lookup among active documents only, without retaining the result.
        /// </summary>
        public bool TryGetActiveOnlyDocument(string path, out VectorDocumentData docDesc)
        {
            lock (_activeDocuments)
            {
                return _activeDocuments.TryGetValue(path, out docDesc);
            }
        }

        /// <summary>
        /// Returns a retained document: an active one is retained again, a recently used or
        /// scheduled one is revived and made active.
        /// </summary>
        public bool TryGetDocument(string path, out VectorDocumentData docDesc)
        {
            lock (_activeDocuments)
            {
                var res = _activeDocuments.TryGetValue(path, out docDesc);
                if (res)
                {
                    docDesc.Retain();
                }
                else
                {
                    res = Retrieve(path, out docDesc);
                    if (res)
                        _activeDocuments[path] = docDesc;
                }

                return res;
            }
        }

        /// <summary>
        /// Registers and retains a newly opened document.
        /// </summary>
        public void ActivateDocument(VectorDocumentData docDesc)
        {
            lock (_activeDocuments)
            {
                _activeDocuments[docDesc.Path] = docDesc;
                docDesc.Retain();
            }
        }

        /// <summary>
        /// Only active documents are handled; a document not in the active map is ignored.
        /// Otherwise it is disposed on the calling thread, or moved to the recently used LRU.
        /// </summary>
        public void DropDocument(VectorDocumentData docDesc, bool immediateClose = false)
        {
            lock (_activeDocuments)
            {
                if (!_activeDocuments.Remove(docDesc.Path))
                    return;

                if (immediateClose)
                {
                    docDesc.Dispose();
                    return;
                }

                StoreInRecentlyUsed(docDesc);
            }
        }

        /// <summary>
        /// Moves all active and recently used documents into the dispose list under both locks,
        /// then queues their disposal on the worker.
        /// </summary>
        public void Clear()
        {
            Debug.Log("Clear VectorDocumentCache");
            
            lock (_activeDocuments)
            {
                lock (_docsSheduledForDispose)
                {
                    _docsSheduledForDispose.AddRange(_activeDocuments.Values);
                    _activeDocuments.Clear();
                    _docsSheduledForDispose.AddRange(_recentlyUsedDocs.Values);
                    _recentlyUsedDocs.Clear();
                }
            }

            Instance.threadAddTask(() =>
            {
                lock (_docsSheduledForDispose)
                {
                    foreach (var itemToDispose in _docsSheduledForDispose)
                        itemToDispose.Dispose();

                    _docsSheduledForDispose.Clear();
                }
            });
        }

        /// <summary>
        /// Adds a dropped document to the LRU; when it is full the least recently used one moves to
        /// the dispose list and a worker task disposes it unless something still references it.
        /// </summary>
        private void StoreInRecentlyUsed(VectorDocumentData doc)
        {
            var path = doc.Path;
            // A duplicate path is only logged; DictionaryLRU.Add ignores the existing key
            // afterwards.
            if (_recentlyUsedDocs.ContainsKey(path))
            {
                Debug.Log($"Item {path} is already in recently used");
            }

            // With the capacity of 3, dropping a fourth document evicts the oldest of the three.
            if (_recentlyUsedDocs.Count == RecentlyUsedDocumentsCount)
            {
                _recentlyUsedDocs.RemoveLRUItem(out var itemToDispose);
                lock (_docsSheduledForDispose)
                {
                    _docsSheduledForDispose.Add(itemToDispose);
                }

                Debug.Log($"Item {itemToDispose.Path} scheduled for dispose");

                Instance.threadAddTask(() => DisposeDocument(itemToDispose));
            }

            _recentlyUsedDocs.Add(path, doc);
            Debug.Log($"Item {path} was put in recently used");
        }

        /// <summary>
        /// Looks in the LRU first, then in the dispose list; both paths return a retained document.
        /// </summary>
        private bool Retrieve(string path, out VectorDocumentData doc)
        {
            if (_recentlyUsedDocs.Remove(path, out doc))
            {
                doc.Retain();
                Debug.Log($"Item {path} was retrieved from recently used");
                return true;
            }

            doc = RetainDocument(path);
            if (doc != null)
            {
                Debug.Log($"Item {path} was retrieved from scheduled for dispose");
                return true;
            }

            Debug.Log($"Item {path} was not found in cache");
            return false;
        }

        /// <summary>
        /// Leaves the document in the dispose list while it is referenced; otherwise removes it and
        /// disposes it outside the lock.
        /// </summary>
        private void DisposeDocument(VectorDocumentData doc)
        {
            lock (_docsSheduledForDispose)
            {
                if (doc.IsReferenced)
                    return;

                _docsSheduledForDispose.Remove(doc);
            }

            doc.Dispose();
        }

        /// <summary>
        /// Pulls a scheduled document back out before its disposal task runs, so that task later
        /// finds it referenced or absent from the list.
        /// </summary>
        private VectorDocumentData RetainDocument(string path)
        {
            lock (_docsSheduledForDispose)
            {
                var index = _docsSheduledForDispose.FindIndex(item => item.Path == path);
                if (index >= 0)
                {
                    var picked = _docsSheduledForDispose[index];
                    picked.Retain();
                    _docsSheduledForDispose.RemoveAt(index);
                    return picked;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Runs on the worker with an already parsed document: opens the page, writes the thumbnail and
    /// OCR preview, extracts its text, closes the page and stores the text only when non-empty.
    /// </summary>
    private void RenderPreviewAndOCR(IntPtr handle, int pageIdx, int rotation, string thumbPath,
        string previewOCRpath, string metaPath)
    {
        var pageHandle = IntPtr.Zero;
        DoOpenPage(handle, pageIdx, ref pageHandle);
        // Any native failure here throws, which skips the page close and text store below.
        DoRenderPreviewAndOCR(pageHandle, rotation, thumbPath, previewOCRpath);
        DoGetPageTextsUtf8(pageHandle, out var textUtf8);
        DoClosePage(pageHandle);

        if (textUtf8.Length != 0)
            SheetText.StoreToFile(metaPath, textUtf8);
    }

    /// <summary>
    /// The markup data is filled on the calling thread; the struct is copied into the closure and
    /// measured on the worker.
    /// </summary>
    public void AsyncGetTextExtents(IntPtr pageHandle, IVectorMarkupDrawablePart part, Action<float, float> callback)
    {
        var width = 0f;
        var height = 0f;
        var data = new MarkupData();
        part.UpdateRenderData(ref data);

        threadAddTask(() => { DoGetTextExtents(pageHandle, ref data, ref width, ref height); },
            () => { callback(width, height); });
    }

    /// <summary>
    /// Measures one line in Regular style on the worker and reports the size on the main thread.
    /// </summary>
    public void AsyncGetTextLineExtents(IntPtr pageHandle, string text, float fontSize, Action<float, float> callback)
    {
        var width = 0f;
        var height = 0f;

        threadAddTask(() => { DoGetTextLineExtents(text, fontSize, TextStyle.Regular, ref width, ref height); },
            () => { callback(width, height); });
    }

    /// <summary>
    /// Runs the native measurement on the calling thread and caches the width; the height is
    /// measured but discarded.
    /// </summary>
    public float GetTextWidth(string text, float fontSize, TextStyle style)
    {
        var key = new TextWidthCacheKey { fontSize = fontSize, style = style, text = text };
        if (textWidthCache.TryGetValue(key, out var res))
        {
            return res;
        }
        var height = 0f;
        DoGetTextLineExtents(text, fontSize, style, ref res, ref height);
        textWidthCache.Add(key, res);
        return res;
    }

    /// <summary>
    /// Opens the page only long enough to read its size and label.
    /// </summary>
    private void GetPageData(IntPtr handle, int pageIdx, out Vector2 extents, out string pageLabel)
    {
        var pageHandle = IntPtr.Zero;
        DoOpenPage(handle, pageIdx, ref pageHandle);
        DoGetPageExtents(pageHandle, out extents);
        DoGetPageLabel(pageHandle, out pageLabel);
        DoClosePage(pageHandle);
    }

    /// <summary>
    /// Iterator that yields progress from 0 to 1 while documents are parsed and their pages read on
    /// the worker; the caller must keep enumerating, because each step only polls a flag the worker
    /// sets.
    /// </summary>
    public IEnumerable<float> AsyncGetDocumentListDescriptions(List<string> paths,
        Action<VectorDocumentImportResult> callback, Func<bool> breakProcessAct)
    {
        var result = new VectorDocumentImportResult();
        // An empty list reports failure immediately.
        if (paths.Count == 0)
        {
            result.success = false;
            callback(result);
            yield break;
        }

        var pagesCounter = new List<VectorDocumentImportResult.DocumentDesc>(paths.Count);
        result.docsDesc = pagesCounter;
        var progress = 0f;
        // With 4 paths each document is worth 0.25; a 5-page document then adds 0.05 per page.
        var progressDeltaPerDoc = 1f / paths.Count;
        var bBreak = false;

        foreach (var path in paths)
        {
            var resParse = false;
            var handle = IntPtr.Zero;
            var pagesCount = 0;
            var docType = DocumentType.Unknown;
            var finished = false;

            threadAddTask(() =>
            {
                resParse = DoParse(path, ref handle, ref pagesCount, out docType, out _);
                // A document that parses but has no pages counts as a failed parse.
                resParse &= pagesCount > 0;
                finished = true;
            });

            // Spins yield by yield until the worker flips finished.
            while (!finished)
                yield return progress;

            // Checked between documents and, below, before each page.
            bBreak = breakProcessAct();
            if (!bBreak)
            {
                if (resParse)
                {
                    var ddata = new VectorDocumentImportResult.DocumentDesc
                    {
                        pagesCount = pagesCount,
                        documentType = docType
                    };
                    // Reused as the completion flag of the second worker task.
                    finished = false;

                    threadAddTask(() =>
                    {
                        try
                        {
                            var progressDeltaPerPage = progressDeltaPerDoc / ddata.pagesCount;
                            for (var pageIdx = 0; pageIdx < ddata.pagesCount; pageIdx++)
                            {
                                bBreak = breakProcessAct();
                                if (breakProcessAct())
                                    break;

                                GetPageData(handle, pageIdx, out var extents, out var pageLabel);
                                var previewDesc =
                                    new VectorDocumentImportResult.PagePreviewDesc(path, pageIdx, extents, pageLabel);
                                ddata.previewDescs.Add(previewDesc);
                                progress += progressDeltaPerPage;
                            }

                            // Written from the worker; the enumerator only reads the list after
                            // finished is set.
                            pagesCounter.Add(ddata);
                        }
                        catch (Exception e)
                        {
                            var msg = $"AsyncGetDocumentListDescriptions: {e}";
                            UnityDispatcher.BeginInvoke(() => { Debug.Log(msg); });
                        }
                        finally
                        {
                            // Set in finally so an exception on a page still releases the waiting
                            // enumerator.
                            finished = true;
                        }
                    });

                    while (!finished)
                        yield return progress;
                }
                else
                {
                    // A failed document still gets an entry so results stay index-aligned with
                    // paths.
                    pagesCounter.Add(new VectorDocumentImportResult.DocumentDesc());
                }
            }

            // Queued after the page task, so the close runs after all page reads of this document.
            if (resParse)
                threadAddTask(() => { DoCloseDocument(handle); });

            bBreak = bBreak || breakProcessAct();
            if (bBreak)
                break;
        }

        yield return 1f;
        // A requested break reports failure even though the descriptions gathered so far are kept.
        result.success = !bBreak;
        callback(result);
    }

    /// <summary>
    /// check runs on the worker just before parsing; the callback gets false if it fails or parsing
    /// fails, and is not called if rendering throws.
    /// </summary>
    public void AsyncGetSheetPreview(string path, int pageIdx, int rotation, string thumbPath, string stampPath,
        string metaPath, Func<bool> check, Action<bool> callback)
    {
        var checkResult = false;

        threadAddTask(() =>
        {
            checkResult = check();
            if (!checkResult)
                return;

            var handle = IntPtr.Zero;
            var pagesCount = 0;
            if (!DoParse(path, ref handle, ref pagesCount, out _, out _))
            {
                checkResult = false;
                return;
            }

            RenderPreviewAndOCR(handle, pageIdx, rotation, thumbPath, stampPath, metaPath);
            DoCloseDocument(handle);
        }, () => { callback(checkResult); });
    }

    // implement LRU dictionary limited by the given capacity
    public class DictionaryLRU<TKey, TValue>
    {
        /// <summary>
        /// Maximum entry count; Add evicts and the setter trims to keep the count at or below it.
        /// </summary>
        private int _capacity;
        /// <summary>
        /// Recency order: First is the least recently used entry, Last the most recent; _dict
        /// points into these nodes.
        /// </summary>
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _values = new LinkedList<KeyValuePair<TKey, TValue>>();
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _dict = 
            new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

        public DictionaryLRU(int capacity)
        {
            Capacity = capacity;
        }
        public int Count => _values.Count;
        /// <summary>
        /// Shrinking below the current count removes the oldest entries first.
        /// </summary>
        public int Capacity
        {
            get => _capacity;

            set
            {
                if (value <= 0)
                    throw new ArgumentException("Capacity cannot be less or equal 0");
                _capacity = value;
                if (value < _values.Count)
                {
                    var toRemove = _values.Count - value;
                    for (var i = 0; i < toRemove; ++i)
                    {
                        var node = _values.First;
                        _dict.Remove(node.Value.Key);
                        _values.Remove(node);
                    }
                }
            }
        }

        public bool ContainsKey(TKey key)
        {
            return _dict.ContainsKey(key);
        }
        /// <summary>
        /// A hit moves the entry to the recent end; ContainsKey does not.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            if (_dict.TryGetValue(key, out var node))
            {
                value = node.Value.Value;
                if (_values.Last != node)
                {
                    _values.Remove(node);
                    _values.AddLast(node);
                }
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// An existing key is left unchanged and not touched; when full, the oldest entry is
        /// evicted first, so with capacity 2 holding A and B, adding C removes A.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (_dict.ContainsKey(key))
                return;
            if (_values.Count == _capacity)
            {
                var first = _values.First;
                _dict.Remove(first.Value.Key);
                _values.Remove(first);
            }
            var node = _values.AddLast(new KeyValuePair<TKey, TValue>(key, value));
            _dict.Add(key, node);
        }

        /// <summary>
        /// Removal does not count as use and touches no other entry.
        /// </summary>
        public bool Remove(TKey key, out TValue value)
        {
            if (_dict.TryGetValue(key, out var node))
            {
                value = node.Value.Value;
                _values.Remove(node);
                _dict.Remove(key);
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Removes the oldest entry; false when empty.
        /// </summary>
        public bool RemoveLRUItem(out TValue value)
        {
            if (_values.Count > 0)
            {
                var node = _values.First;
                _values.Remove(node);
                var kvp = node.Value;
                _dict.Remove(kvp.Key);
                value = kvp.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        public void Clear()
        {
            _values.Clear();
            _dict.Clear();
        }

        /// <summary>
        /// Yields oldest first.
        /// </summary>
        public IEnumerable<TValue> Values
        {  
            get
            {
                foreach (var kvp in _values)
                {
                    yield return kvp.Value;
                }
            }
        }
    }

    /// <summary>
    /// Iterator reporting exporter progress; the exporter starts its work in its constructor, and a
    /// requested break calls Stop on each remaining step.
    /// </summary>
    public IEnumerable<float> AsyncExportToPDF(ExportToPdfData exportData, Action<List<SheetExportToPDFHandler.SheetResult>> callback, Func<bool> breakProcessAct)
    {
        var exporter = new SheetsToPDFExporter(exportData);
        while (!exporter.Finished)
        {
            if (breakProcessAct())
                exporter.Stop();
            
            yield return exporter.Progress;
        }

        // Receives sheets that failed or loaded with warnings.
        callback(exporter.FailedOrWarningSheets);
    }

    /// <summary>
    /// Collects UTF-8 text of one page, or of all pages when pageToProcess is -1, with each
    /// non-empty page preceded by a space; a document not in the cache is opened only for this call
    /// and disposed afterwards.
    /// </summary>
    public System.Threading.Tasks.Task<byte[]> GetDocumentTextsAsync(string docPath, int pageToProcess = -1)
    {
        var taskCompletionSrc = new TaskCompletionSource<byte[]>();
        threadAddTask(() =>
        {
            var ms = new MemoryStream(64000);
            // A cache hit is retained and is released in finally.
            var activeDocs = cache.TryGetDocument(docPath, out var docDesc);
            try
            {
                if (!activeDocs)
                {
                    // On parse failure the task completes with an empty array; finally still runs
                    // and sees docDesc as null.
                    var parseResult = OpenDocument(docPath, out docDesc);
                    if (parseResult != OpenResultCode.Success)
                    {
                        taskCompletionSrc.SetResult(Array.Empty<byte>());
                        return;
                    }
                }

                // -1 always passes this test, so it selects the whole-document branch; an index at
                // or past the page count only logs.
                if (pageToProcess < docDesc.TotalPagesCount)
                {
                    void Do(int pageIdx)
                    {
                        // Pages already opened by the document are reused and left open; others
                        // are opened here and closed after reading.
                        var isOpened = docDesc.IsPageOpened(pageIdx);
                        VectorDocumentPageDesc page;
                        IntPtr pageHandle;
                        if (isOpened)
                        {
                            docDesc.GetPage(pageIdx, out page);
                        }
                        else
                        {
                            pageHandle = IntPtr.Zero;
                            DoOpenPage(docDesc.Handle, pageIdx, ref pageHandle);

                            page = new VectorDocumentPageDesc(pageHandle, pageIdx: pageIdx, extents: Vector2.zero);
                        }

                        DoGetPageTextsUtf8(page.Handle, out var textUtf8);

                        if (textUtf8.Length > 0)
                        {
                            // The space separates page texts; DoGetPageTextsUtf8 also turns each
                            // trailing zero into a space.
                            ms.WriteByte(32);
                            ms.Write(textUtf8, 0, textUtf8.Length);
                        }

                        if (!isOpened)
                            page.Close();
                    }

                    if (pageToProcess >= 0)
                        Do(pageToProcess);
                    else
                        for (int i = 0, total = docDesc.TotalPagesCount; i < total; i++)
                            Do(i);

                }
                else
                {
                    SLog.Write("GetDocumentTextsAsync: requested page is out of range");
                }
            }
            catch (Exception e)
            {
                SLog.Write($"Exception during GetDocumentTextsAsync: {e}");
            }
            finally
            {
                if (activeDocs)
                {
                    try
                    {
                        docDesc.Release();
                    }
                    finally
                    {
                        // Completion is in a finally so the task finishes even if releasing
                        // throws.
                        taskCompletionSrc.SetResult(ms.ToArray());
                    }
                }
                else
                {
                    try
                    {
                        docDesc?.Dispose();
                    }
                    catch (Exception e)
                    {
                        SLog.Write($"Exception during GetDocumentTextsAsync: {e}");
                    }
                    finally
                    {
                        // TrySetResult here so completing twice cannot throw.
                        taskCompletionSrc.TrySetResult(ms.ToArray());
                    }
                }
            }
        });
        return taskCompletionSrc.Task;
    }

    /// <summary>
    /// Parses the document and reads every page's extents up front; on failure docDesc is null and
    /// the parse code is returned.
    /// </summary>
    private static OpenResultCode OpenDocument(string docPath, out VectorDocumentData docDesc)
    {
        IntPtr handle = IntPtr.Zero;
        var pagesCount = 0;

        if (DoParse(docPath, ref handle, ref pagesCount, out _, out var result))
        {
            DoGetPageExtents(handle, pagesCount, out var pagesExtents);
            docDesc = new VectorDocumentData(docPath, pagesCount, handle, pagesExtents);
        }
        else
            docDesc = null;
        
        return result;
    }

    /// <summary>
    /// Returns a retained document from the cache, or opens one and registers it as active; an
    /// empty path fails without touching the cache.
    /// </summary>
    private OpenResultCode GetDocument(string docPath, out VectorDocumentData docDesc)
    {
        docDesc = null;
        
        if(string.IsNullOrEmpty(docPath))
            return OpenResultCode.InvalidFileName;
        
        if (cache.TryGetDocument(docPath, out docDesc))
        {
            return OpenResultCode.Success;
        }

        var result = OpenDocument(docPath, out docDesc);
        if (result == OpenResultCode.Success)
        {
            cache.ActivateDocument(docDesc);
        }
        return result;
    }
    
    /// <summary>
    /// Wraps the result in a ScopeGuard for use in a using block; on failure the guard wraps null.
    /// </summary>
    private OpenResultCode GetDocument(string docPath, out VectorDocumentData.ScopeGuard descGuard)
    {
        var result = GetDocument(docPath, out VectorDocumentData docDesc);
        descGuard = new VectorDocumentData.ScopeGuard(docDesc);
        return result;
    }

    /// <summary>
    /// On success the callback receives a retained document the caller is responsible for dropping;
    /// an out-of-range page releases it and reports PageIndexOutOfRange with the document still
    /// passed.
    /// </summary>
    public void AsyncGetDocument(string docPath, int pageIdx,
        Action<OpenResultCode, VectorDocumentData, VectorDocumentPageDesc> callback = null)
    {
        VectorDocumentData docDesc = null;
        VectorDocumentPageDesc pageDesc = null;
        var result = OpenResultCode.Success;

        threadAddTask(() =>
        {
            result = GetDocument(docPath, out docDesc);
            if (result == OpenResultCode.Success && !docDesc.GetPage(pageIdx, out pageDesc))
            {
                docDesc.Release();
                result = OpenResultCode.PageIndexOutOfRange;
            }
        }, () => callback?.Invoke(result, docDesc, pageDesc));
    }

    /// <summary>
    /// Only works for documents already active; otherwise the worker logs the exception and the
    /// callback never runs.
    /// </summary>
    public void AsyncGetPage(string path, int pageIdx, Action<VectorDocumentPageDesc> callback)
    {
        VectorDocumentPageDesc pd = null;

        threadAddTask(() =>
        {
            if (!cache.TryGetActiveOnlyDocument(path, out var docDesc))
            {
                throw new Exception("Trying to open page for not opened document");
            }

            docDesc.GetPage(pageIdx, out pd);
            
        }, () => { callback(pd); });
    }

    /// <summary>
    /// Delegates to the cache; see Cache.DropDocument.
    /// </summary>
    public void DropDocument(VectorDocumentData docDesc, bool immediateClose = false)
    {
        cache.DropDocument(docDesc, immediateClose);
    }

    /// <summary>
    /// Answers synchronously when the document is active; otherwise opens it on the worker, reads
    /// the count and releases it, passing null if opening failed.
    /// </summary>
    public void AsyncGetDocumentPagesCount(string path, Action<int?> callback)
    {
        cache.TryGetActiveOnlyDocument(path, out var data);
        int? pagesCount = data?.TotalPagesCount;
        if (pagesCount != null)
        {
            callback(pagesCount);
            return;
        }

        threadAddTask(() =>
        {
            GetDocument(path, out data);
            pagesCount = data?.TotalPagesCount;
            data?.Release();
        }, 
        ()=>
        {
            callback(pagesCount);
        });
    }

    #endregion

    /// <summary>
    /// Exports groups of sheets into PDF files: each output file gets a worker task that builds a
    /// native document from sheet tasks as they arrive, while each sheet's content is loaded and
    /// turned into a vector or raster task.
    /// </summary>
    private sealed class SheetsToPDFExporter
    {
        public SheetsToPDFExporter(ExportToPdfData exportData)
        {
            // Every sheet counts once for the export step; remote sheets add a second unit below
            // for their download.
            totalSheets = (from item in exportData.items
                from sheetAndMarkups in item.sheetAndMarkupsList
                select sheetAndMarkups).Count();
            
            totalDocuments = exportData.items.Count;
            
            foreach (var item in exportData.items)
            {
                var dstFilePath = item.filePath;
                var dirName = Path.GetDirectoryName(dstFilePath);
                // The target directory is created up front so the later save can write the file.
                if (!Directory.Exists(dirName))
                    Directory.CreateDirectory(dirName);
                
                var sheetsCount = item.sheetAndMarkupsList.Count;
                // Registers the file's task queue and queues its worker task before any loader can
                // add to it.
                AsyncExportToPDF(dstFilePath, sheetsCount);

                for (var i = 0; i < sheetsCount; i++)
                {
                    // Copied per iteration so each closure captures its own index.
                    var dstPageIdx = i;
                    var sheet = item.sheetAndMarkupsList[dstPageIdx].sheet;
                    var markups = item.sheetAndMarkupsList[dstPageIdx].markups;

                    Action<string> processSheet;
                    if (sheet.IsVector())
                        processSheet = path => ExportSheet(sheet, dstFilePath, dstPageIdx, path, markups);
                    else
                        processSheet = path =>
                        {
                            var tiledImage = TiledImage.Open(path);
                            if (tiledImage != null)
                                ExportSheet(sheet, dstFilePath, dstPageIdx, tiledImage, markups);
                            else
                                FailSheet(sheet, dstFilePath, null);
                        };

                    // Only sheets without local content track a download; counting them again
                    // makes progress cover both steps, so 2 sheets with one remote give a total of
                    // 3.
                    var progress = !sheet.Body.IsLocalExist(ContentSubtype.Sheet) ? new ralveto.ProgressAsync(null) : null;
                    if (progress != null)
                    {
                        contentRequestProgress.Add(progress);
                        totalSheets++;
                    }

                    // Shared handler for every loader outcome: ends download tracking, records
                    // warnings, then exports when a path is available and fails the sheet
                    // otherwise.
                    void OnLoadResult(FileLoadResult? loadResult, string warningOrError)
                    {
                        if (progress != null)
                        {
                            Interlocked.Increment(ref processedAllSheets);
                            contentRequestProgress.Remove(progress);
                        }

                        if (loadResult != null)
                        {
                            // A warning does not stop the sheet; it is recorded and the export
                            // continues.
                            if (!string.IsNullOrEmpty(warningOrError))
                                lock (FailedOrWarningSheets)
                                {
                                    var warningDesc =
                                        new SheetExportToPDFHandler.SheetResult(sheet: sheet,
                                            result: SheetExportToPDFHandler.eResult.WARNING,
                                            text: warningOrError);

                                    FailedOrWarningSheets.Add(warningDesc);
                                }

                            processSheet(loadResult.Value.path.nn);
                        }
                        else
                        {
                            FailSheet(sheet, dstFilePath, warningOrError);
                        }
                    }

                    var cde = SheetsHelper.GetCdeType(sheet);
                    var loader = new EmbeddedDocumentFileLoader<ICdeFileResult>(
                        new SheetDocFileLoader(sheet, progress));
                    loader.OnSuccess += loadRes => OnLoadResult(loadRes, null);
                    loader.OnOffline += (loadRes, retry) => OnLoadResult(loadRes, Helper.DownloadFileError_Offline());
                    loader.OnBodyNull += () => OnLoadResult(null, Helper.SheetError_BodyNull());
                    loader.OnNoAccess += (loadRes, retry) => OnLoadResult(loadRes, Helper.DownloadFileError_NoAccess());
                    // The message names the CDE when one can be resolved for this sheet.
                    loader.OnNoLogin += (loadRes, retry) =>
                    {
                        string errRes;
                        var nnCde = cde.CreateNN();
                        if (nnCde != null)
                            errRes = Helper.DownloadFileError_NoLogin(nnCde.Value);
                        else
                            errRes = Helper.DownloadFileError_Unexpected(null, "Unknown CDE");
                        OnLoadResult(loadRes, errRes);
                    };
                    loader.OnServerError += (loadRes, retry) => OnLoadResult(loadRes, Helper.DownloadFileError_Server());
                    loader.OnUnknownError += reason =>
                        OnLoadResult(null, Helper.DownloadFileError_Unexpected(null, reason));

                    // Loader events may fire later; until then the file's worker task waits for
                    // sheet tasks.
                    loader.Load();
                }
            }
        }
        
        public List<SheetExportToPDFHandler.SheetResult> FailedOrWarningSheets { get; } =
            new List<SheetExportToPDFHandler.SheetResult>();

        /// <summary>
        /// Incremented only in main-thread callbacks, one per output file.
        /// </summary>
        public bool Finished => processedAllDocuments == totalDocuments;

        /// <summary>
        /// Counts completed downloads and exported pages; with 3 of 4 units done it reports 0.75.
        /// </summary>
        public float Progress => Interlocked.Read(ref processedAllSheets) / (float) totalSheets;

        /// <summary>
        /// long so Interlocked.Read and Increment can be used from both threads.
        /// </summary>
        private long processedAllSheets;

        private int totalSheets;

        private int processedAllDocuments;

        private readonly int totalDocuments;

        private readonly List<ralveto.ProgressAsync> contentRequestProgress = new List<ralveto.ProgressAsync>();

        private readonly Dictionary<string, DocumentExportTasks> tasksByDstPath =
            new Dictionary<string, DocumentExportTasks>();

        /// <summary>
        /// One event shared by all files, set whenever a sheet task is added, a sheet fails or Stop
        /// is called, to wake the waiting worker task.
        /// </summary>
        private readonly EventWaitHandle waitHandle = new AutoResetEvent(false);

        private bool stop;

        /// <summary>
        /// Cancels pending downloads and wakes the worker so its loop sees stop.
        /// </summary>
        public void Stop()
        {
            stop = true;
            contentRequestProgress.ForEach(pr => pr.CancelRequest());
            waitHandle.Set();
        }

        /// <summary>
        /// Records the error and lowers the file's expected page count so its worker loop can
        /// finish without this sheet.
        /// </summary>
        private void FailSheet(Sheet sheet, string dstFilePath, string text)
        {
            lock (FailedOrWarningSheets)
            {
                FailedOrWarningSheets.Add(new SheetExportToPDFHandler.SheetResult(sheet: sheet,
                    result: SheetExportToPDFHandler.eResult.ERROR,
                    text: text));
            }

            if (tasksByDstPath.TryGetValue(dstFilePath, out var docTasks))
            {
                Interlocked.Decrement(ref docTasks.totalPagesCount);
                waitHandle.Set();
            }
            else
            {
                Debug.LogError("Export to PDF FailSheet: No DocumentExportTasks found!");
            }
        }
        
        /// <summary>
        /// Vector sheets need no preloading; the task opens the source document when the worker
        /// reaches it.
        /// </summary>
        private void ExportSheet(Sheet sheet, string dstFilePath, int dstPageIdx, string srcPath, List<IVectorPack> markupsPack)
        {
            var task = new VectorSheetExportTask(sheet, dstPageIdx, srcPath, sheet.PageNumber, markupsPack);
            AddTask(dstFilePath, task);
        }

        /// <summary>
        /// Builds a raster task that receives tiles asynchronously; the task may be dequeued by the
        /// worker before all tiles arrive and then blocks inside Do until they do.
        /// </summary>
        private void ExportSheet(Sheet sheet, string dstFilePath, int dstPageIdx, TiledImage tiledImage,
            List<IVectorPack> markupsPack)
        {
            var extentsPts = tiledImage.GetExtents();
            // Tile and border sizes are rescaled by the same factor derived from the page width,
            // so they share the page's unit.
            var pixelsPerInch = extentsPts.x / 0.75f;
            var tileSizeWithoutBorders = tiledImage.tileSize / pixelsPerInch;
            var borderSize = tiledImage.borderSize / pixelsPerInch;

            // Export always uses the full-resolution mip.
            var mip = tiledImage.mip[0];

            var tileCols = mip.row[0].tileId.Count;
            var tileRows = mip.row.Count;
            var totalTilesCount = tileCols * tileRows;
            
            var markups = new List<MarkupData>();
            foreach (var item in markupsPack)
            {
                // Markups are unpacked here against the page extents in points.
                markups.AddRange(item.UnpackVector(extentsPts));
            }

            var task = new LegacySheetExportTask(sheet, dstPageIdx, totalTilesCount, borderSize, tileSizeWithoutBorders,
                extentsPts, markups);
            // Queued before tiles are requested so the worker can start the page as soon as it
            // reaches this task.
            AddTask(dstFilePath, task);

            var receivedCounter = 0;

            for (var i = 0; i < tileRows; i++)
            {
                for (var j = 0; j < tileCols; j++)
                {
                    var column = j;
                    var row = i;
                    tiledImage.RequestSheetTile(mip.row[i].tileId[j], data =>
                    {
                        task.EnqueueTile(data, column, row);
                        // The tiled image is closed after its last tile arrives.
                        if (++receivedCounter == totalTilesCount)
                        {
                            tiledImage.Close();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Queues the per-file worker task: create a native document, import sheet pages as their
        /// tasks arrive until the expected count is reached, then save; the main-thread callback
        /// marks leftovers as errors and counts the file done.
        /// </summary>
        private void AsyncExportToPDF(string dstPath, int totalDocumentPagesCount)
        {
            var tasks = new DocumentExportTasks
            {
                totalPagesCount = totalDocumentPagesCount
            };
            
            tasksByDstPath.Add(dstPath, tasks);

            Instance.threadAddTask(() =>
            {
                var totalPagesCount = Interlocked.Read(ref tasks.totalPagesCount);
                // Skipped when stopped or when every sheet already failed before the task ran; the
                // callback still marks the file processed.
                if (stop || totalPagesCount == 0)
                    return;

                var hDstDoc = IntPtr.Zero;
                var result = Lib_CreateDocument(ref hDstDoc);
                if ((result != 0))
                {
                    UnityDispatcher.BeginInvoke(
                        () => { Debug.Log("Export to PDF: Failed to create document"); });
                    return;
                }

                var atLeastOnePageWasCreated = false;
                var exportedCounter = 0;
                // Sorted list of the destination indexes imported so far; the insertion position
                // becomes the native page index, so pages arriving out of order still end up in
                // order.
                List<int> dstPageIndexes = new List<int>((int) totalPagesCount);
                var sheetsSuccessExported = new List<Sheet>((int) totalPagesCount);
                // The expected count is re-read each pass because FailSheet can lower it at any
                // time.
                while (exportedCounter < Interlocked.Read(ref tasks.totalPagesCount) && !stop)
                {
                    SheetExportTask exportTask = null;
                    var queue = tasks.sheetsQueue;
                    bool lockTaken = false;
                    try
                    {
                        // Same as a lock statement, dequeuing under the queue's own lock.
                        Monitor.Enter(queue, ref lockTaken);
                        if (tasks.sheetsQueue.Count > 0)
                            exportTask = tasks.sheetsQueue.Dequeue();
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(queue);
                    }

                    // With no task ready, the worker blocks on waitHandle until a task, a failure
                    // or Stop arrives.
                    if (exportTask != null)
                    {
                        // BinarySearch returns the complement of the insertion point for a new
                        // value; arrivals 2, 0, 1 insert at 0, 0 and 1, giving pages in order 0,
                        // 1, 2.
                        var dstPageIdx = ~dstPageIndexes.BinarySearch(exportTask.DstPageIdx);
                        dstPageIndexes.Insert(dstPageIdx, exportTask.DstPageIdx);

                        if (exportTask.Do(hDstDoc, dstPageIdx))
                        {
                            atLeastOnePageWasCreated = true;
                            sheetsSuccessExported.Add(exportTask.Sheet);
                        }
                        else
                        {
                            var finalResult =
                                new SheetExportToPDFHandler.SheetResult(sheet: exportTask.Sheet,
                                    result: SheetExportToPDFHandler.eResult.ERROR,
                                    text: $"failed page:{dstPageIdx}");
                            var queue2 = FailedOrWarningSheets;
                            bool lockTaken2 = false;
                            try
                            {
                                Monitor.Enter(queue2, ref lockTaken2);
                                FailedOrWarningSheets.Add(finalResult);
                            }
                            finally
                            {
                                if (lockTaken2) Monitor.Exit(queue2);
                            }
                        }

                        // Failures count too, so the loop ends after the expected number of tasks.
                        exportedCounter++;
                        Interlocked.Increment(ref processedAllSheets);
                    }
                    else
                     waitHandle.WaitOne();
                }

                // Nothing is written when stopped or when no page succeeded.
                if (!stop && atLeastOnePageWasCreated)
                {
                    // save document
                    using (var pinnedDstPath = new PinnedArray<byte>(Encoding.UTF8.GetBytes(dstPath)))
                        result = Lib_SaveDocument(hDstDoc, pinnedDstPath.NativeAddress);

                    // A failed save turns every page that had succeeded into an error.
                    if (result != 0)
                    {
                        var queue3 = FailedOrWarningSheets;
                        bool lockTaken3 = false;
                        try
                        {
                            Monitor.Enter(queue3, ref lockTaken3);
                            foreach (var sheet in sheetsSuccessExported)
                            {
                                var finalResult =
                                    new SheetExportToPDFHandler.SheetResult(sheet: sheet,
                                        result: SheetExportToPDFHandler.eResult.ERROR,
                                        text: "Failed to save document");
                                FailedOrWarningSheets.Add(finalResult);
                            }
                        }
                        finally
                        {
                            if (lockTaken3) Monitor.Exit(queue3);
                        }

                        UnityDispatcher.BeginInvoke(() => { Debug.Log("Export to PDF: Failed to save document"); });
                    }
                }
            }, () =>
            {
                // Tasks still queued were never processed, which happens after Stop; each is
                // reported as an error before the file counts as done.
                lock (FailedOrWarningSheets)
                {
                    foreach (var sheet in tasks.sheetsQueue.Select(item => item.Sheet))
                    {
                        var finalResult =
                            new SheetExportToPDFHandler.SheetResult(sheet: sheet,
                                result: SheetExportToPDFHandler.eResult.ERROR,
                                text: "Unexpected Error x04816");
                        FailedOrWarningSheets.Add(finalResult);
                    }
                }

                processedAllDocuments++;
            });
        }

        /// <summary>
        /// Adds a sheet task to its file's queue and wakes the worker; an unknown path is only
        /// logged.
        /// </summary>
        private void AddTask(string dstPath, SheetExportTask task)
        {
            if (tasksByDstPath.TryGetValue(dstPath, out var docTasks))
            {
                lock (docTasks.sheetsQueue)
                {
                    docTasks.sheetsQueue.Enqueue(task);
                    waitHandle.Set();
                }
            }
            else
            {
                Debug.LogError("Export to PDF AddTask: No DocumentExportTasks found!");
            }
        }

        /// <summary>
        /// One destination page; Do runs on the worker with the native document and the page index
        /// to write.
        /// </summary>
        private abstract class SheetExportTask
        {
            protected SheetExportTask(Sheet sheet, int dstPageIdx)
            {
                Sheet = sheet;
                DstPageIdx = dstPageIdx;
            }
            
            public int DstPageIdx { get; }

            public Sheet Sheet { get; }

            public  abstract bool Do(IntPtr hDstDoc, int dstPageIdx);

            /// <summary>
            /// Imports the markups onto an existing page, scaled by the page's width-to-height
            /// ratio; no markups counts as success.
            /// </summary>
            protected static bool ExportMarkups(IntPtr hDstDoc, int dstPageIdx, Vector2 extents,
                List<MarkupData> markups)
            {
                if (markups == null || markups.Count == 0)
                    return true;
                
                var extentWhRatio = extents.x / extents.y;
                int res;
                using (var markupData = new PinnedArray<MarkupData>(markups.ToArray()))
                    res = Lib_ImportMarkups(hDstDoc, dstPageIdx, extentWhRatio, markupData.NativeAddress);

                if (res != 0)
                {
                    UnityDispatcher.BeginInvoke(() => { Debug.Log("Export to PDF: Failed to import markups"); });
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Imports a page from a vector source document and its markups.
        /// </summary>
        private sealed class VectorSheetExportTask : SheetExportTask
        {
            public VectorSheetExportTask(Sheet sheet, int dstPageIdx, string srcPath, int srcPageIdx,
                List<IVectorPack> markupsPack) : base(
                sheet, dstPageIdx)
            {
                this.srcPath = srcPath;
                this.srcPageIdx = srcPageIdx;
                rotation = sheet.Rotation;
                this.markupsPack = markupsPack;
            }
            
            /// <summary>
            /// Runs on the worker: opens the source document through the cache, asks the main
            /// thread to unpack markups, imports the page, then waits for the unpacking before
            /// adding markups.
            /// </summary>
            public override bool Do(IntPtr hDstDoc, int dstPageIdx)
            {
                if (Instance.GetDocument(srcPath, out VectorDocumentData.ScopeGuard scopeGuard) != OpenResultCode.Success)
                {
                    Debug.Log("Export to PDF: Error while processing source sheet document");
                    return false;
                }

                Vector2 extents;
                using (scopeGuard)
                {
                    scopeGuard.Data.GetPage(srcPageIdx, out var pageDesc);
                    if (pageDesc is not {IsValid: true})
                    {
                        Debug.Log("Export to PDF: Error while processing source sheet document");
                        return false;
                    }

                    extents = pageDesc.Extents;
                    // An odd rotation swaps width and height, so an 800x600 page becomes 600x800
                    // before markups are unpacked.
                    if ((rotation & 1) == 1)
                        extents.Set(extents.y, extents.x);
                    
                    // Starts the unpacking on the main thread now so it overlaps with the page
                    // import below.
                    UnpackMarkupsPack(extents);

                    int resultPageIdx = 0;
                    int res2;
                    using (var srcPath2 = new PinnedArray<byte>(Encoding.UTF8.GetBytes(srcPath))) 
                        res2 = Lib_ImportPage(hDstDoc, dstPageIdx, scopeGuard.Data.Handle, pageDesc.Handle,
                        srcPath2.NativeAddress, srcPageIdx, rotation, ref resultPageIdx);

                    // The import must land at exactly the requested index.
                    if (res2 != 0 || dstPageIdx != resultPageIdx)
                    {
                        Debug.Log("Export to PDF: something went wrong while importing a vector page");
                        return false;
                    }
                }

                // Blocks the worker until the main-thread unpacking has finished.
                whUnpack.WaitOne();

                return ExportMarkups(hDstDoc, dstPageIdx, extents, markups);
            }

            /// <summary>
            /// Resets the shared event, then queues the unpacking to the main thread, which sets it
            /// when done.
            /// </summary>
            private void UnpackMarkupsPack(Vector2 extents)
            {
                whUnpack.Reset();
                
                MainThreadActions.Add(() =>
                {
                    foreach (var item in markupsPack)
                    {
                        markups.AddRange(item.UnpackVector(extents));
                    }

                    whUnpack.Set();
                });
            }
            
            /// <summary>
            /// Static and shared by every vector task; this works because each Do runs on the
            /// single worker thread, one at a time.
            /// </summary>
            private static readonly AutoResetEvent whUnpack = new AutoResetEvent(false);
            
            private readonly string srcPath;
            private readonly int srcPageIdx;
            private readonly int rotation;
            private readonly List<IVectorPack> markupsPack;
            private readonly List<MarkupData> markups = new List<MarkupData>();
        }

        /// <summary>
        /// Builds a page from raster tiles delivered asynchronously, then adds markups.
        /// </summary>
        private sealed class LegacySheetExportTask : SheetExportTask
        {
            public LegacySheetExportTask(Sheet sheet, int dstPageIdx, int totalTilesCount, float borderSize,
                float tileSizeWithoutBorders, Vector2 extentsPts, List<MarkupData> markups) : base(
                sheet, dstPageIdx)
            {
                this.borderSize = borderSize;
                this.tileSize = tileSizeWithoutBorders + 2 * borderSize;
                this.tileSizeWithoutBorders = tileSizeWithoutBorders;
                this.totalTilesCount = totalTilesCount;
                this.markups = markups;
                // Points divided by 72 gives inches, the unit Lib_CreatePage receives here.
                extentsInches = extentsPts / 72f;
            }

            /// <summary>
            /// Creates the page, then consumes exactly totalTilesCount queue items, blocking until
            /// each arrives; items without data are counted but draw nothing.
            /// </summary>
            public override bool Do(IntPtr hDstDoc, int dstPageIdx)
            {
                var hDstPage = IntPtr.Zero;
                var result = Lib_CreatePage(hDstDoc, dstPageIdx, extentsInches.x, extentsInches.y, ref hDstPage);
                if ((result != 0))
                {
                    UnityDispatcher.BeginInvoke(() => { Debug.Log("Export to PDF: Failed to create a page"); });
                    // Set so EnqueueTile drops tiles that arrive after a failure.
                    stopped = true;
                    return false;
                }

                var receivedTilesCounter = 0;

                while (receivedTilesCounter < totalTilesCount)
                {
                    LegacySheetTaskQueueItem data;
                    lock (queueLocker)
                    {
                        // Waits under the lock until EnqueueTile pulses.
                        while (tilesQueue.Count == 0)
                            Monitor.Wait(queueLocker);
                        data = tilesQueue.Dequeue();
                    }

                    receivedTilesCounter++;

                    if (data.imageFileData != null)
                    {
                        using (var imagePtr = new PinnedArray<byte>(data.imageFileData))
                            result = Lib_InsertImageIntoPage(hDstPage, data.left, data.top, tileSize, tileSize,
                                imagePtr.NativeAddress);

                        if (result != 0)
                        {
                            UnityDispatcher.BeginInvoke(() => { Debug.Log("Export to PDF: Failed to insert image into page"); });
                            stopped = true;
                            return false;
                        }
                    }
                }

                return ExportMarkups(hDstDoc, dstPageIdx, extentsInches, markups);
            }

            /// <summary>
            /// Converts a tile's grid position into a page position offset by the border; with a
            /// content size of 1.0 and a border of 0.05, column 2 starts at 1.95.
            /// </summary>
            public void EnqueueTile(byte[] data, int column, int row)
            {
                if (stopped) return;

                LegacySheetTaskQueueItem taskItem;

                // An empty or null tile still enqueues an item so the consumer's count can be
                // reached.
                if (data != null && data.Length > 0)
                    taskItem = new LegacySheetTaskQueueItem
                    {
                        imageFileData = data,
                        left = column * tileSizeWithoutBorders - borderSize,
                        top = row * tileSizeWithoutBorders - borderSize
                    };
                else
                    taskItem = new LegacySheetTaskQueueItem
                    {
                        imageFileData = null
                    };

                // Pulse wakes the consumer waiting in Do.
                lock (queueLocker)
                {
                    tilesQueue.Enqueue(taskItem);
                    Monitor.Pulse(queueLocker);
                }
            }

            private readonly float tileSize;
            private readonly float tileSizeWithoutBorders;
            private readonly float borderSize;
            private readonly int totalTilesCount;
            private readonly List<MarkupData> markups;
            private readonly Vector2 extentsInches;
            private bool stopped;

            private readonly Queue<LegacySheetTaskQueueItem> tilesQueue = new Queue<LegacySheetTaskQueueItem>();
            private readonly object queueLocker = new object();
        }

        private sealed class DocumentExportTasks
        {
            /// <summary>
            /// Interlocked access: FailSheet lowers it from loader threads while the worker reads
            /// it.
            /// </summary>
            public long totalPagesCount;

            public readonly Queue<SheetExportTask> sheetsQueue = new Queue<SheetExportTask>();
        }
    }

    /// <summary>
    /// One tile for LegacySheetExportTask; null data means the tile is skipped but still counted.
    /// </summary>
    public struct LegacySheetTaskQueueItem
    {
        public float left;
        public float top;
        [CanBeNull]
        public byte[] imageFileData;
    }

    /// <summary>
    /// Pins a boxed GenericArrayArg holding the array reference and exposes the address of that
    /// pinned wrapper; dispose it, usually through using, to free the handle.
    /// </summary>
    private struct PinnedArray<T> : IDisposable where T : struct
    {
        public static PinnedArray<T> Create(T[] t) => new PinnedArray<T>(t);

        public PinnedArray(T[] ar)
        {
            var agArg = new GenericArrayArg<T>
            {
                buf = ar
            };

            handle = GCHandle.Alloc(agArg, GCHandleType.Pinned);
        }

        public IntPtr NativeAddress => handle.AddrOfPinnedObject();

        private void Release()
        {
            if (handle.IsAllocated)
                handle.Free();
        }

        public void Dispose()
        {
            Release();
        }

        private GCHandle handle;
    }

    /// <summary>
    /// Pins a boxed copy of the value; for a struct T the native side works on that copy, so
    /// changes made through the address are not seen by the caller's variable.
    /// </summary>
    private struct Pinned<T> : IDisposable
    {
        public Pinned(T t)
        {
            handle = GCHandle.Alloc(t, GCHandleType.Pinned);
        }

        public IntPtr NativeAddress => handle.AddrOfPinnedObject();

        private void Release()
        {
            if (handle.IsAllocated)
                handle.Free();
        }

        public void Dispose()
        {
            Release();
        }

        private GCHandle handle;
    }

    /// <summary>
    /// The array overload below is chosen for arrays of structs, so byte[] paths go through
    /// PinnedArray.
    /// </summary>
    private static VectorDocumentProcessor.Pinned<T> MakePinned<T>(T t) => new Pinned<T>(t);
    private static VectorDocumentProcessor.PinnedArray<T> MakePinned<T>(T[] t) where T : struct =>
        new PinnedArray<T>(t);

    private struct GenericArrayArg<T> where T : struct
    {
        public T[] buf;
    }

    #region Enums, delegates

    /// <summary>
    /// Signatures of the three callbacks handed to Lib_Init.
    /// </summary>
    private delegate int GetClockTickDelegate();

    private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, [Out] [In] ref int dataBytesLen);

    public delegate void TextFoundCallbackDelegate(BBox bbox);

    private delegate void LogFuncDelegate(bool error, IntPtr pStr);

    // Kept for the life of the process because native code holds these callbacks.
    private static readonly GetClockTickDelegate clockTickCallback = GetClockTick;
    private static readonly ConvertRTLDelegate convertRTLCallback = ConvertRTL;
    private static readonly LogFuncDelegate logCallback = Log;

    /// <summary>
    /// Passed to the library as an int, both for font loading and for text measurement.
    /// </summary>
    public enum TextStyle
    {
        Regular,
        CondensedBold
    }

    /// <summary>
    /// MarkupData.textAlignment values as the native library reads them (CalloutMarkupData writes the same numbers).
    /// </summary>
    public static class TextAlignment
    {
        public const int Left = 0;
        public const int Right = 1;
        public const int Center = 2;
    }

    /// <summary>
    /// Millisecond tick count; it wraps around after roughly 24.9 days of uptime.
    /// </summary>
    private static int GetClockTick()
    {
        return Environment.TickCount;
    }

    /// <summary>
    /// Native callback: reads UTF-32 text in place, runs RTLService.Convert on it and writes the
    /// result back, truncated to the original byte length; 3 characters arrive as 12 bytes and at
    /// most 12 go back.
    /// </summary>
    private static int ConvertRTL(IntPtr pSrcBytes, [Out] [In] ref int dataBytesLen)
    {
        if (BufferForRTL.Length < dataBytesLen)
            BufferForRTL = new byte[dataBytesLen];
        
        Marshal.Copy(pSrcBytes, BufferForRTL, 0, dataBytesLen);
        var text = Encoding.UTF32.GetString(BufferForRTL, 0, dataBytesLen);
        text = RTLService.Convert(text);
        // Read after conversion; the callback returns 0 when it is true and 1 otherwise.
        var rtl = RTLService.ᙑ;

        // The buffer is grown to the worst case before encoding so GetBytes cannot overflow it.
        var maxByteCount = Encoding.UTF32.GetMaxByteCount(text.Length);
        if (BufferForRTL.Length < maxByteCount)
            BufferForRTL = new byte[maxByteCount];
        var actualByteCount = Encoding.UTF32.GetBytes(text, 0, text.Length, BufferForRTL, 0);
        Marshal.Copy(BufferForRTL, 0, pSrcBytes, Math.Min(dataBytesLen, actualByteCount));

        return rtl ? 0 : 1;
    }

    /// <summary>
    /// Writes native messages to the project log with a prefix, reading the text as ANSI; the error
    /// flag does not change the output.
    /// </summary>
    private static void Log(bool error, IntPtr pStr)
    {
        amazon.lib.Log.Write("PDFRender: {0}", Marshal.PtrToStringAnsi(pStr));
    }

    /// <summary>
    /// Sequential layout to match what Lib_GetViewportData fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DocumentViewport
    {
        public double scaleX;
        public double scaleY;
        public float minX;
        public float minY;
        public float maxX;
        public float maxY;
    }

    public enum DocumentType
    {
        Unknown,
        PDF,
        DWF,
        DWFx
    }

    /// <summary>
    /// Values come directly from Lib_Parse through a cast.
    /// </summary>
    public enum OpenResultCode
    {
        Success = 0,
        InvalidFileName = 1,
        ErrorWhileOpenFile = 2,
        ErrorWhileReadFile = 3,
        ErrorWhileProcessing = 4,
        UnknownFileType = 5,
        PageIndexOutOfRange = 6,
        Unexpected = 7,
    }

    /// <summary>
    /// Cast to int for Lib_CreateMarkup.
    /// </summary>
    public enum EMarkupType
    {
        Unsupported = 0,
        Line = 1,
        Rect = 2,
        Ellipse = 3,
        Polyline = 4,
        Poly = 5,
        Text = 6,
        TextPointer = 7,
        Pen = 8,
        
        PdfContent = 100
    }

    /// <summary>
    /// Flag in each PathPoint returned by DoDumpPageSegments.
    /// </summary>
    public enum PathPointType
    {
        CloseFigure = 1,
        LineTo = 2,
        BezierTo = 4,
        MoveTo = 6,
    }

    public struct PathPoint
    {
        public float x;
        public float y;
        public PathPointType flag;
    }

    /// <summary>
    /// Input to AsyncCreateScreenshot: Image sizes the full render, Snapshot sizes the preview,
    /// Offset and Zoom place the page.
    /// </summary>
    public struct SheetScreenshotParams
    {
        public Vector2 Offset;
        public float Zoom;
        
        public VectorDocumentProcessor.MarkupData[] Markups;

        public int ImageWidth;
        public int ImageHeight;

        public int SnapshotWidth;
        public int SnapshotHeight;
    }
    

    #endregion

    #region Static methods that calls NativeLib

    #region Document

    /// <summary>
    /// These wrappers turn a nonzero native result into an exception, which the worker logs through
    /// threadStep.
    /// </summary>
    internal static void DoClosePage(IntPtr handle)
    {
        if (Lib_ClosePage(handle) != 0)
            throw new Exception("Error occurred during close page");
    }
    
    internal static void DoCloseDocument(IntPtr handle)
    {
        if (Lib_CloseDocument(handle) != 0)
            throw new Exception("VectorDocumentProcessor: Error occurred during close document");
    }
    
    /// <summary>
    /// Resets handle before parsing; returns true only for Success, with the exact code in result
    /// and the type in docType.
    /// </summary>
    internal static bool DoParse(string path, ref IntPtr handle, ref int pagesCount, out DocumentType docType, out OpenResultCode result)
    {
        using (var pathUtf8 = new PinnedArray<byte>(Encoding.UTF8.GetBytes(path)))
        {
            handle = IntPtr.Zero;

            int docType2 = 0;
            result = (OpenResultCode) Lib_Parse(pathUtf8.NativeAddress, ref handle, ref pagesCount, ref docType2);
            docType = (DocumentType) docType2;

            return result == OpenResultCode.Success;
        }
    }

    internal static void DoOpenPage(IntPtr handle, int pageIdx, ref IntPtr pageHandle)
    {
        if (Lib_OpenPage(handle, pageIdx, ref pageHandle) != 0)
            throw new Exception("Error occurred during open page");
    }

    internal static void DoGetPageExtents(IntPtr pageHandle, out Vector2 extents)
    {
        var width = 0f;
        var height = 0f;
        if (Lib_GetPageExtents(pageHandle, ref width, ref height) != 0)
            throw new Exception("Error occurred during get page extents");
        extents = new Vector2(width, height);
    }

    /// <summary>
    /// Writes each page's size directly into the array elements through their fields; the first
    /// failing page throws.
    /// </summary>
    private static void DoGetPageExtents(IntPtr docHandle, int pagesCount, out Vector2[] pagesExtents)
    {
        pagesExtents = new Vector2[pagesCount];

        for (var i = 0; i < pagesCount; ++i)
        {
            if (Lib_GetPageExtentsByIndex(docHandle, i, ref pagesExtents[i].x, ref pagesExtents[i].y) != 0)
                throw new Exception("Error occurred during get page extents");
        }
    }

    /// <summary>
    /// Two-step query: count first, then fill a pinned array; either failure leaves points null.
    /// </summary>
    internal static void DoDumpPageSegments(IntPtr handle, out PathPoint[] points)
    {
        var pointsCount = 0;
        if (Lib_DumpPageSegments(handle, IntPtr.Zero, ref pointsCount) != 0)
        {
            points = null;
            return;
        }

        var resultPoints = new PathPoint[pointsCount];
        using (var pinResultPoints = new PinnedArray<PathPoint>(resultPoints))
        {
            if (Lib_DumpPageSegments(handle, pinResultPoints.NativeAddress, ref pointsCount) == 0)
            {
                points = resultPoints;
                return;
            }
        }

        points = null;
    }

    /// <summary>
    /// Result codes are not checked; zero viewports gives null rather than an empty array.
    /// </summary>
    internal static void DoGetViewportData(IntPtr handle, out DocumentViewport[] viewports)
    {
        var count = 0;
        Lib_GetViewportsCount(handle, ref count);
        if (count == 0) {
            viewports = null;
            return;
        }
        
        viewports = new DocumentViewport[count];
        for (var i = 0; i < count; i++)
        {
            DocumentViewport vp = new DocumentViewport();
            Lib_GetViewportData(handle, i, ref vp);
            viewports[i] = vp;
        }
    }

    #endregion

    #region Render

    /// <summary>
    /// Bit flags that can be combined in ImageBufferParams.flags.
    /// </summary>
    [Flags]
    public enum ERenderFlags
    {
        None = 0,
        Flip = 1,
        ForceRedraw = 2,
        Incremental = 4,
        
        Clear = 8,
        NoUploadSync = 16,
    }
    

    /// <summary>
    /// Passed by ref to the render calls; a C# struct defaults to sequential layout, so field order
    /// is the native layout.
    /// </summary>
    public struct ImageBufferParams
    {
        public IntPtr pageHandle;
        public int left;
        public int top;
        public int width;
        public int height;
        public int rotation;
        public ERenderFlags flags;
        public IntPtr texturePointer;
        public int textureWidth;
        public int textureHeight;
        public int destX, destY, destWidth, destHeight;
        public int renderTimeLimit;
    }

    /// <summary>
    /// bufferParams is a by-value copy, so native changes to it are not seen by the caller; only
    /// done is returned.
    /// </summary>
    public void DoRender(IntPtr renderBuffer, ImageBufferParams bufferParams, ref bool done)
    {
        var result = Lib_Render(renderBuffer, ref bufferParams, ref done);

        if (result != 0)
            throw new Exception("Error occurred during render");
    }

    public static IntPtr GetRenderBufferPixels(IntPtr renderBuffer)
    {
        return Lib_GetRenderBufferPixelsPtr(renderBuffer);
    }

    public static void DoClearBuffer(IntPtr renderBuffer, ImageBufferParams bufferParams)
    {
        Lib_ClearBuffer(renderBuffer, ref bufferParams);
    }

    #endregion

    #region PageTexts

    /// <summary>
    /// Size query first; a size of 0 or 1 is treated as no text and gives an empty array.
    /// </summary>
    public static void DoGetPageTextsUtf8(IntPtr pageHandle, out byte[] textUtf8)
    {
        int bufSize = 0;
        Lib_GetPageTextUtf8(pageHandle, IntPtr.Zero, ref bufSize);

        if (bufSize <= 1)
        {
            textUtf8 = Array.Empty<byte>();
            return;
        }

        var buf = new byte[bufSize];

        using (var pinnedPtr = new PinnedArray<byte>(buf))
            Lib_GetPageTextUtf8(pageHandle, pinnedPtr.NativeAddress, ref bufSize);

        // A trailing zero becomes a space, so "AB\0" yields "AB " and concatenated pages stay
        // separated.
        if (buf[buf.Length - 1] == 0)
            buf[buf.Length - 1] = (byte) ' ';

        textUtf8 = buf;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TextSelection
    {
        public int idxFirstChar;
        public int length;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BBox
    {
        public float left;

        public float top;

        public float right;

        public float bottom;
    }

    /// <summary>
    /// Both arrays are pinned for the call; a nonzero result is only logged and the boxes keep
    /// whatever was written.
    /// </summary>
    public static void DoGetBboxesOfTextSelections(
        IntPtr pageHandle, TextSelection[] selections, BBox[] bboxes)
    {
        int res;
        using (var pinnedSels = new PinnedArray<TextSelection>(selections))
        using (var pinnedBoxes = new PinnedArray<BBox>(bboxes))
            res = VectorDocumentProcessor.Lib_GetBboxesOfTextSelections(
                pageHandle, pinnedSels.NativeAddress, pinnedBoxes.NativeAddress);

        if (res != 0)
            amazon.lib.Log.Write("Invalid params for Lib_GetBBoxOfTextSelection");
    }

    #endregion

    /// <summary>
    /// Null paths are passed as a pinned wrapper with a null array; result 2 is reported as a PNG
    /// write failure, any other nonzero result as a general error.
    /// </summary>
    private void DoRenderPreviewAndOCR(IntPtr handle, int rotation, string thumbPath, string ocrPreviewPath)
    {
        var thumbPath2 = thumbPath != null ? Encoding.UTF8.GetBytes(thumbPath) : null;
        var ocrPreviewPath2 = ocrPreviewPath != null ? Encoding.UTF8.GetBytes(ocrPreviewPath) : null;
        int res;
        using (var pinnedThumbAddr = MakePinned(thumbPath2))
        using (var pinnedOcrPreviewAddr = MakePinned(ocrPreviewPath2))
            res = Lib_RenderPreviewAndOCR(handle, rotation,
                pinnedThumbAddr.NativeAddress, pinnedOcrPreviewAddr.NativeAddress, IntPtr.Zero);

        switch (res)
        {
            case 0: break;
            case 2:
                throw new Exception("Error occurred during render preview: can't write png");
            default:
                throw new Exception("Error occurred during render preview");
        }

    }

    /// <summary>
    /// Reads the label into a 1024-byte buffer and decodes up to the first zero byte, or the whole
    /// buffer if none is found.
    /// </summary>
    private void DoGetPageLabel(IntPtr handle, out string sheetName)
    {
        int resultLength;
        const int maxLen = 1024;
        byte[] pinnedByte = new byte[maxLen];
        using (var pinnedName = new PinnedArray<byte>(pinnedByte))
        {
            resultLength = Lib_GetPageLabel(handle, pinnedName.NativeAddress);
        }

        if (resultLength != 0)
            throw new Exception("Error occurred during get page label");

        int strLen = 0;
        for (int end = pinnedByte.Length; strLen < end && pinnedByte[strLen] != 0; ++strLen) ;
        sheetName = Encoding.UTF8.GetString(pinnedByte, 0, strLen);
    }

    #region Markups

    internal void DoLoadFontFromFile(TextStyle style, string path)
    {
        int res;
        using (var pathUtf8 = new PinnedArray<byte>(Encoding.UTF8.GetBytes(path)))
            res = Lib_LoadFontFromFile(style, pathUtf8.NativeAddress);

        if (res != 0)
            throw new Exception("Error occurred during load font from file");
    }

    internal void DoLoadFont(TextStyle style, byte[] data)
    {
        int res;
        using (var pinnedData = new PinnedArray<byte>(data))
            res = Lib_LoadFont(style, pinnedData.NativeAddress);

        if (res != 0)
            throw new Exception("Error occurred during load font");
    }

    internal void DoClearMarkup(IntPtr pageHandle, IntPtr handle)
    {
        if (Lib_ClearMarkup(pageHandle, handle) != 0)
            throw new Exception("Error occurred during clear markup");
    }

    internal void DoDestroyMarkupPage(IntPtr pageHandle)
    {
        if (Lib_DestroyMarkupPage(pageHandle) != 0)
            throw new Exception("Error occurred during clear all markups");
    }

    internal void DoCreateMarkup(IntPtr pageHandle, EMarkupType markupType, ref IntPtr handle)
    {
        if (Lib_CreateMarkup(pageHandle, (int) markupType, ref handle) != 0)
            throw new Exception("Error occurred during create markup");
    }

    internal void DoUpdateMarkup(IntPtr pageHandle, IntPtr handle, ref MarkupData data)
    {
        int res;
        using (var markupData = new Pinned<MarkupData>(data))
            res = Lib_UpdateMarkup(pageHandle, handle, markupData.NativeAddress);

        if (res != 0)
            throw new Exception("Error occurred during update markup");
    }

    /// <summary>
    /// Results 0 and 1 are both accepted; only larger codes throw.
    /// </summary>
    internal void DoGetTextExtents(IntPtr pageHandle, ref MarkupData data, ref float width, ref float height)
    {
        int res;
        using (var pinnedData = new Pinned<MarkupData>(data))
            res = Lib_GetTextExtents(pageHandle, pinnedData.NativeAddress, ref width, ref height);

        if (res > 1)
            throw new Exception("Error occurred during DoGetTextHeight");
    }

    /// <summary>
    /// The native result is not checked; width and height keep their incoming values if the library
    /// leaves them untouched.
    /// </summary>
    private void DoGetTextLineExtents(string text, float fontSize, TextStyle style, ref float width, ref float height)
    {
        using (var pinnedTad = new PinnedArray<byte>(Encoding.UTF8.GetBytes(text)))
            Lib_GetTextLineExtents(pinnedTad.NativeAddress, fontSize, (int) style, ref width, ref height);
    }
    
    internal void DoContinueRender(IntPtr renderBuffer, ref bool done)
    {
        Lib_ContinueRender(renderBuffer, ref done);
    }

    internal void DoBlitImageBuffer(IntPtr renderBuffer, Vector2 delta)
    {
        if (Lib_BlitImageBuffer(renderBuffer, (int) delta.x, (int) delta.y) != 0)
            throw new Exception("Error occurred during Lib_BlitImageBuffer");
    }

    internal static void DoBlitTwoImageBuffers(IntPtr renderBuffer1, IntPtr renderBuffer2, Vector2 delta)
    {
        if (Lib_BlitTwoImageBuffers(renderBuffer1, renderBuffer2, (int) delta.x, (int) delta.y) != 0)
            throw new Exception("Error occurred during Lib_BlitImageBuffer");
    }

    internal void DoChangeLayer(IntPtr pageHandle, IntPtr handle, int pos)
    {
        Lib_ChangeMarkupOrder(pageHandle, handle, pos);
    }

    /// <summary>
    /// Only destY and destHeight of the destination fields are set; destX and destWidth stay zero.
    /// </summary>
    internal void DoRenderMarkups(IntPtr pageHandle, Vector2 offset, Vector2 size,
        IntPtr textureHandle, int textureWidth, int textureHeight, IntPtr renderBuffer)
    {
        var parameters = new ImageBufferParams
        {
            pageHandle = pageHandle,
            left = (int) offset.x,
            top = (int) offset.y,
            width = (int) size.x,
            height = (int) size.y,
            rotation = 0,
            textureWidth = textureWidth,
            textureHeight = textureHeight,
            texturePointer = textureHandle,
            flags = ERenderFlags.None,
            destY = 0,
            destHeight = textureHeight
        };

        if (Lib_RenderMarkups(renderBuffer, ref parameters) != 0)
            throw new Exception("Error occurred during render markups");
    }

    /// <summary>
    /// Only the aspect ratio reaches the library.
    /// </summary>
    internal void DoCreateMarkupPage(out IntPtr pageHandle, float width, float height)
    {
        pageHandle = IntPtr.Zero;
        float ratio = width / height;
        if (Lib_CreateMarkupPage(ratio, ref pageHandle) != 0)
            throw new Exception("Error occurred during open markup page");
    }

    private void DoAcquireMarkupsRenderBuffer(out IntPtr handle)
    {
        handle = IntPtr.Zero;
        if (Lib_AcquireMarkupsRenderBuffer(ref handle) != 0)
            throw new Exception("Error occurred during acquire markups render buffer");
    }

    private void DoAcquireDocRenderBuffer(out IntPtr handle)
    {
        handle = IntPtr.Zero;
        if (Lib_AcquireDocRenderBuffer(ref handle) != 0)
            throw new Exception("Error occurred during acquire doc render buffer");
    }

    #endregion

    #endregion

    #region Vector Shapes

    /// <summary>
    /// Filled by Lib_CreatePDFPathFromSVG; hPdfPathObject is released in Shape.Dispose.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PathObject
    {
        public IntPtr hPdfPathObject;

        public int fillColor;
        
        public int strokeColor;
        
        public float strokeWidth;

        public float width;
        public float height;
    }

    /// <summary>
    /// Owns one native path built from SVG text; the path is destroyed by Dispose or by the
    /// finalizer.
    /// </summary>
    public class Shape : IDisposable
    {
        public Shape(string svgDocumentString)
        {
            var desc = new PathObject();
            using (var pinned = new PinnedArray<byte>(Encoding.UTF8.GetBytes(svgDocumentString)))
            {
                // The result code is not checked, so Desc holds whatever the library wrote.
                Lib_CreatePDFPathFromSVG(pinned.NativeAddress, ref desc);
            }

            Desc = desc;
        }

        public PathObject Desc { get; private set; }
        protected virtual void Dispose(bool disposing)
        {
            Lib_DestroyPDFPath(Desc.hPdfPathObject);
        }

        ~Shape()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    #endregion

    /// <summary>
    /// Math.Max is applied last, so min wins when min exceeds max: Clamp(5, 10, 3) returns 10.
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(value, max));
    }

    /// <summary>
    /// Reference-count and frame-counter record per texture; the texture is destroyed at the end of
    /// a frame once it is cancelled and no render references it.
    /// </summary>
    public class TextureData
    {
        public TextureData(Texture2D texture)
        {
            this.texture = texture;
            InstanceId = texture.GetInstanceID();
            NativeTexturePtr = texture.GetNativeTexturePtr();
        }

        public IntPtr NativeTexturePtr { get; }
        public int InstanceId { get; }
        public int RenderedFrame { get; set; }

        /// <summary>
        /// Valid only for the most recently queued frame of a texture that is not cancelled.
        /// </summary>
        public bool IsValid(int frame)
        {
            return !isCanceled && Interlocked.Read(ref queuedFrame) == frame;
        }

        public void AddReference()
        {
            refsCount++;
        }

        /// <summary>
        /// Interlocked because tokens read the counter on the worker while new renders increment
        /// it.
        /// </summary>
        public int IncrementFrame()
        {
            return (int) Interlocked.Increment(ref queuedFrame);
        }
        
        /// <summary>
        /// Never lets the count go below zero; returns true only when destruction starts, meaning
        /// the texture is cancelled and no reference remains.
        /// </summary>
        public bool RemoveReference()
        {
            refsCount = Math.Max(0, --refsCount);
            if (refsCount > 0)
                return false;
            
            if (!isCanceled)
                return false;

            Platform.Instance.StartCoroutine(DestroyTexture());
            return true;
        }

        /// <summary>
        /// Returns true when destruction started at once; otherwise the last RemoveReference starts
        /// it.
        /// </summary>
        public bool Cancel()
        {
            isCanceled = true;
            if (refsCount == 0)
            {
                Platform.Instance.StartCoroutine(DestroyTexture());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits for the end of the frame before destroying, so draws already issued in this frame
        /// can still use the texture.
        /// </summary>
        private IEnumerator DestroyTexture()
        {
            yield return new WaitForEndOfFrame();
            texture.DestroyTexture();
        }

        private long queuedFrame;

        private int refsCount;

        private bool isCanceled;

        private readonly Texture2D texture;
    }

    /// <summary>
    /// Input to SheetsToPDFExporter: each item is one output file with its sheets and markups.
    /// </summary>
    public class ExportToPdfData
    {
        public int issuePinSize;
        public List<VectorDocumentExportItem> items;
    }

    /// <summary>
    /// Shared state between AsyncCreateScreenshot's tile callbacks and RenderTilesToTexture;
    /// loadedCounter both fills slots and signals completion.
    /// </summary>
    private class DrawTileTasks
    {
        public Task[] tasks;
        public RenderToPngParams parameters;
        public float pageWidth;
        public float pageHeight;
        public int loadedCounter;
        public string sheetGuid;
        public struct Task
        {
            public Rect srcRect;
            public Rect dstRect;
            public LocalTexture tex;
            public string tileId;
        }
    }

    /// <summary>
    /// Sequential layout because the struct is pinned and read by the PNG render calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RenderToPngParams
    {
        public IntPtr page;
        public int x;
        public int y;
        public float zoom;
        public int rotation;
        public MarkupData[] markups;
        public int imageWidth;
        public int imageHeight;
        public int previewWidth;
        public int previewHeight;
        public byte[] buffer;
        public byte[] previewBuffer;
    }

    /// <summary>
    /// Cache key for GetTextWidth; equality compares the font size exactly, so 12 and 12.0001 are
    /// separate entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TextWidthCacheKey : IEquatable<TextWidthCacheKey>
    {
        public string text;
        public float fontSize;
        public TextStyle style;
        /// <summary>
        /// Combines the three hashes with the 17/31 multiply-and-add pattern.
        /// </summary>
        public override int GetHashCode() => ((17 * 31 + text.GetHashCode()) * 31 + fontSize.GetHashCode()) * 31 + style.GetHashCode();
        public bool Equals(TextWidthCacheKey other) => text.Equals(other.text) && fontSize == other.fontSize
            && style == other.style;
        public override bool Equals(Object other) => other is TextWidthCacheKey key && Equals(key);
    }
}
