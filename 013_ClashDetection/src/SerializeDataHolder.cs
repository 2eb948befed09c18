/*
 * Keeps designer-set assets, colours and lookup lists in one scene component and reads them
 * through Singleton<SerializedDataHolder>. The static properties each read a field off that
 * singleton instance, so they depend on the component being present in the scene. The extension
 * helpers work in a chain: IsImage checks a dotted extension against the image list, and
 * GetFullFileColorData hands off to FilesColors, which chooses an icon by resolution and a colour
 * and label by extension. The clash-status getters map a status to a texture, and the sheet marker
 * structs carry a marker's position, zoom and optional 3D mapping.
 */
using System.Collections.Generic;
using System.Linq;
using iGUI;
using UnityEngine;
using aux;
using System;
using RevisionStory;
using Evvirel.Clashes;
using vim;
using ralveto;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary> 
/// Developer data that will be serealized (stored) in the scene.
/// There is only one instance of this component in the grapper scene and instance of SerializedDataHolder is available via Singleton<SerializedDataHolder>
/// </summary>
[ExecuteInEditMode]
public class SerializedDataHolder : MonoBehaviour
{
    /// <summary>
    /// Shortcut to the same singleton that the static list properties read.
    /// </summary>
    public static SerializedDataHolder Instance => Singleton<SerializedDataHolder>.Instance;
    #region onDefaultLocalization
    /// <summary>
    /// Assigned in the inspector and exposed through MarkupColorLocalization.
    /// </summary>
    [SerializeField] List<MarkupColorLocalizationKeyData> markupColorLocalization;
    #endregion

    /// <summary> priorities in precedence order from bigger to smaller </summary>
    [SerializeField] List<IssuePriorityData> priorityDataList;

    /// <summary> files extensions which must be represented as image by default </summary>
    [SerializeField] List<SupportedImageExtensionData> supportedImageFiles;

    /// <summary> files extensions with colors </summary>
    [SerializeField] List<SupportedFileExtensionData> supportedFiles;

    #region asset prefabs

    #region CDE icons
    [Header("CDE Icons")]
    [SerializeField] public Texture2D boxIcon16;
    [SerializeField] public Texture2D boxIcon24;
    [SerializeField] public Sprite boxSprite24;
    [SerializeField] public Texture2D procoreIcon16;
    [SerializeField] public Texture2D procoreIcon24;
    [SerializeField] public Sprite procoreSprite24;
    [SerializeField] public Texture2D forgeIcon16;
    [SerializeField] public Texture2D forgeIcon24;
    [SerializeField] public Sprite forgeSprite24;
    [SerializeField] public Texture2D defaultCdeIcon16;
    [SerializeField] public Sprite defaultCdeSprite24;
    #endregion CDE icons
    
    #region Files & folders
    [Header("Folder/File")]
    [SerializeField] public Texture2D folderTexture;
    [SerializeField] public Texture2D folderTexture216;
    [SerializeField] public Color folderColor;
    
    [SerializeField] public FilesColors filesColors;
    #endregion Files & folders

    #region Sheets
    [Header("2D Gallery File body")]
    [SerializeField]public Texture2D sheetEmptyBodyIcon60;
    [SerializeField]public Texture2D sheetHasBodyIcon60;
    [SerializeField]public Texture2D sheetBoxIcon60;
    [SerializeField]public Texture2D sheetProcoreIcon60;
    [SerializeField]public Texture2D sheetForgeIcon60;
    #endregion Sheets

    #region Clash detection
    [Header("Clash detection")]
    public Sprite CDClashingSprite;
    public Sprite CDNotClashingSprite;
    public Sprite CDApprovedSprite;

    public Sprite CDRoundFrameSprite;
    public Sprite CDSquareFrameSprite;
    public Sprite CDNewClashSprite;

    public Color CDColorGreen;

    public Sprite CDAutomaticGroupSprite;
    public Color CDAutomaticGroupSpriteColor;

    public Sprite CDManualGroupSprite;
    public Color CDColorOrange;
    public Color CDColorBlack;

    public Sprite CDITSyncedSprite;
    public Sprite CDITNotSyncedSprite;
    public Sprite CDClashDetectionNotSyncedSprite;

    public Sprite CDClashDetectionStatusSprite;
    #endregion Clash detection

    [Space]
    public ObjectsTree_SerializedDataHolder objectsTreeData;

    #region clash
    [Header("clashes")]
    [SerializeField] private Texture2D clashing40;
    [SerializeField] private Texture2D resolved40;
    [SerializeField] private Texture2D approved40;
    #endregion

    #region CameraShare
    [Header("Camera share")]
    public Sprite CSDefaultAvatar;

    public Color CSSameSessionColor;
    public Color CSSendRequestToSwap;
    public Color CSDefaultColor;
    public Color CSDefaultTextColor;
    #endregion

    #endregion

    /// <summary>
    /// Each static list property returns the serialized list itself, not a copy, so callers see and
    /// share the same instance.
    /// </summary>
    public static List<MarkupColorLocalizationKeyData> MarkupColorLocalization => Singleton<SerializedDataHolder>.Instance.markupColorLocalization;

    public static List<IssuePriorityData> priorities => Singleton<SerializedDataHolder>.Instance.priorityDataList;

    public static List<SupportedImageExtensionData> SupportedImageFiles => Singleton<SerializedDataHolder>.Instance.supportedImageFiles;

    public static List<SupportedFileExtensionData> SupportedFiles => Singleton<SerializedDataHolder>.Instance.supportedFiles;
    
    /// <summary>
    /// Builds a new list on every call, with file extensions first and image extensions after,
    /// taken as stored and without removing duplicates.
    /// </summary>
    public static IList<string> AllSupportedExtensions
    {
        get
        {
            var exts = SupportedFiles.ConvertAll(sp => sp.ext);
            exts.AddRange(AllSupportedImageExtensions);
            return exts;
        }
    }

    public static List<string> AllSupportedImageExtensions => SupportedImageFiles.ConvertAll(sp => sp.ext);

    /// <summary>
    /// Normalises to a leading dot before comparing. Example: "png" becomes ".png"; ".png" is
    /// unchanged. The comparison uses string ==, which is case-sensitive, so ".PNG" matches only an
    /// entry stored that way; null or empty returns false.
    /// </summary>
    public static bool IsImage(string extension)
    {
        if(string.IsNullOrEmpty(extension))
        {
            return false;
        }

        if(!extension.StartsWith("."))
        {
            extension = "." + extension;
        }

        return SupportedImageFiles.Any(x => x.ext == extension);
    }

    /// <summary>
    /// Expects the extension without a dot; the instance lookup does the lowercasing.
    /// </summary>
    public static FullFileColorData GetFullFileColorData(string fileExtensionNoDot, IconResolutions iconSize)
    {
        var fullData = Singleton<SerializedDataHolder>.Instance.filesColors.GetFullData(fileExtensionNoDot, iconSize);
        // The icon, its colour, the short extension label and its colour are all kept as
        // computed.
        return fullData;
    }

    /// <summary>
    /// Any status other than the three listed falls back to the clashing texture.
    /// </summary>
    public Texture2D GetClashStatusTexture(ClashStatus Status)
    {
        switch (Status)
        {
            case ClashStatus.Clashing:
                return clashing40;
            case ClashStatus.Resolved:
                return resolved40;
            case ClashStatus.Approved:
                return approved40;
            default:
                return clashing40;
        }
    }

    /// <summary>
    /// Returns the texture together with the enum member name; unlisted statuses report "Clashing".
    /// </summary>
    public (Texture2D, string) GetClashStatusTextureAndName(ClashStatus Status)
    {
        switch (Status)
        {
            case ClashStatus.Clashing:
                return (clashing40, nameof(ClashStatus.Clashing));
            case ClashStatus.Resolved:
                return (resolved40, nameof(ClashStatus.Resolved));
            case ClashStatus.Approved:
                return (approved40, nameof(ClashStatus.Approved));
            default:
                return (clashing40, nameof(ClashStatus.Clashing));
        }
    }

    /// <summary>
    /// Selects the texture slot in FilesColors.GetFullData: 48 uses the 48 field, 60 uses the
    /// default field and 216 uses the 216 field.
    /// </summary>
    public enum IconResolutions
    {
        icon48_x_48,
        icon60_x_60,
        icon216_x_216
    }
}

/// <summary>
/// The two-argument constructor leaves the label empty and its colour ColorsDef.invisible, so image
/// icons carry no extension text.
/// </summary>
[Serializable]
public struct FullFileColorData
{
    public Texture2D icon;
    public Color iconColor;
    public string shortExtString;
    public Color extColor;

    /// <summary>
    /// Chains to the two-argument constructor for the icon and colour, then overwrites the label
    /// and its colour.
    /// </summary>
    public FullFileColorData(Texture2D icon, Color iconColor, string shortExtString, Color extColor) :
        this(icon, iconColor)
    {
        this.shortExtString = shortExtString;
        this.extColor = extColor;
    }

    public FullFileColorData(Texture2D icon, Color iconColor)
    {
        this.icon = icon;
        this.iconColor = iconColor;
        shortExtString = string.Empty;
        extColor = ColorsDef.invisible;
    }
}

/// <summary>
/// Per-extension colours and per-resolution icons for files and images, embedded in
/// SerializedDataHolder as filesColors.
/// </summary>
[Serializable]
public class FilesColors
{
    [SerializeField] private Texture2D fileTexture48;
    [SerializeField] private Texture2D defaultFileTxture;
    [SerializeField] private Texture2D defaultFileTxture216;

    [SerializeField] private Texture2D imageTexture48;
    [SerializeField] private Texture2D defaultImageTxture;
    [SerializeField] private Texture2D defaultImageTxture216;

    [SerializeField] private Color unknownFileColor;
    [SerializeField] private Color defaultExtColor;

    [SerializeField] FileColorData txtFile;
    [SerializeField] FileColorData pdfFile;
    [SerializeField] FileColorData docxFile;
    [SerializeField] FileColorData xlsxFile;
    [SerializeField] FileColorData dwgFile;

    [SerializeField] FileColorData imageFile;

    /// <summary> extensions without dot </summary>
    public FullFileColorData GetFullData(string fileExtensionNoDot, SerializedDataHolder.IconResolutions iconSize)
    {
        // Null becomes empty and the text is lowercased, so "PDF" and "pdf" resolve the same way.
        fileExtensionNoDot = fileExtensionNoDot ?? "";
        fileExtensionNoDot = fileExtensionNoDot.ToLower();

        // Image extensions get an image icon and the shared image colour, with no short label.
        if (IsImage(fileExtensionNoDot))
        {
            Texture2D tex;
            switch (iconSize)
            {
                case SerializedDataHolder.IconResolutions.icon48_x_48:
                    tex = imageTexture48;
                    break;
                case SerializedDataHolder.IconResolutions.icon60_x_60:
                    tex = defaultImageTxture;
                    break;
                case SerializedDataHolder.IconResolutions.icon216_x_216:
                    tex = defaultImageTxture216;
                    break;
                default:
                    // Only reached for a value outside the three enum members; it logs an error
                    // and falls back to the 60-pixel texture.
                    UnityEngine.Debug.LogError("Exception: Set image texture for " + iconSize.GetType() + " with value = " + iconSize.ToString());
                    tex = defaultImageTxture;
                    break;
            }
            return new FullFileColorData(tex, imageFile.color);
        }
        else
        {
            FileColorData? fdata = GetData(fileExtensionNoDot);
            // The label is shown only for a known extension of at most four characters. Example:
            // "docx" gives the label "docx" with the docx colour; "xyz" gives an empty label and
            // unknownFileColor; "" also falls to the unknown colour.
            string shortExt = (fileExtensionNoDot.Length <= 4 && fdata.HasValue) ? fileExtensionNoDot : string.Empty;
            Color cl = fdata.HasValue ? fdata.Value.color : unknownFileColor;

            Texture2D tex;
            switch(iconSize)
            {
                case SerializedDataHolder.IconResolutions.icon48_x_48:
                    tex = fileTexture48;
                    break;
                case SerializedDataHolder.IconResolutions.icon60_x_60:
                    tex = defaultFileTxture;
                    break;
                case SerializedDataHolder.IconResolutions.icon216_x_216:
                    tex = defaultFileTxture216;
                    break;
                default:
                    UnityEngine.Debug.LogError("Exception: Set image texture for " + iconSize.GetType() + " with value = " + iconSize.ToString());
                    tex = defaultFileTxture;
                    break;
            }
            // The label always uses defaultExtColor, whatever the icon colour is.
            return new FullFileColorData(tex, cl, shortExt, defaultExtColor);
        }
    }

    /// <summary>
    /// Adds the dot itself, so it must be given the extension without one; the caller has already
    /// lowercased it.
    /// </summary>
    bool IsImage(string fileExtensionNoDot)
    {
        if(string.IsNullOrEmpty(fileExtensionNoDot))
        {
            return false;
        }

        return SerializedDataHolder.SupportedImageFiles.Any(x => x.ext == "." + fileExtensionNoDot);
    }

    /// <summary>
    /// Returns null for empty or unmatched input so the caller can tell an unknown type apart.
    /// Several extensions share an entry: csv uses txt, doc uses docx, xls uses xlsx and dwfx uses
    /// dwgFile.
    /// </summary>
    FileColorData? GetData(string fileExtensionNoDot)
    {
        if(string.IsNullOrEmpty(fileExtensionNoDot))
        {
            return null;
        }
        
        fileExtensionNoDot = fileExtensionNoDot.ToLower();

        switch (fileExtensionNoDot)
        {
            case "txt":
            case "csv":
                return txtFile;
            case "pdf":
                return pdfFile;
            case "doc":
            case "docx":
                return docxFile;
            case "xls":
            case "xlsx":
                return xlsxFile;
            case "dwfx":
                return dwgFile;
            default:
                return null;
        }
    }
}

/// <summary> This structure contains Marker Mapping data for marker in sheet </summary>
public struct SheetMarkerMappingData
{
    /// <summary> Viewport attitude </summary>
    public SViewPort port;

    /// <summary>
    /// Read from port on each access, so it follows any later assignment to the public port field.
    /// </summary>
    public string portId => port.Id;

    /// <summary> marker position on port </summary>
    public Vector2 markerPosPort { get; private set; }

    /// <summary> marker 3D position </summary>
    public Vector3 position3d { get; private set; }

    /// <summary> marker 3D forward </summary>
    public Vector3 forward3d { get; private set; }

    public SheetMarkerMappingData(SViewPort port, Vector2 markerPosPort, Vector3 position3d, Vector3 forward3d)
    {
        this.port = port;   
        this.markerPosPort = markerPosPort;
        this.position3d = position3d;
        this.forward3d = forward3d;
    }
}

/// <summary> This structure contains Marker data for markup sheet section </summary>
public struct SheetMarkerData
{
    /// <summary> Sheet document </summary>
    public Project.Sheet sheetDoc { get; private set; }

    /// <summary> Sheet revision data </summary>
    public vim.Marker.SheetRevision sheetRevision { get; private set; }

    /// <summary> Position of marker in sheet picture </summary>
    public Vector2 markerPosSheet { get; private set; }

    /// <summary>
    /// Only the constructor assigns it, copying markerPosSheet, so the view starts centred on the
    /// marker.
    /// </summary>
    public UnityEngine.Vector2 viewCenter { get; private set; }

    /// <summary> Zoom </summary>
    public float viewZoom { get; private set; }

    /// <summary> Contains Marker Mapping data for marker in sheet </summary>
    public SheetMarkerMappingData? mappingData { get; private set; }

    /// <param name="markerPosSheet"> position of marker in sheet </param>
    /// <param name="viewZoom"> zoom </param>
    public SheetMarkerData(Project.Sheet sheetDoc, vim.Marker.SheetRevision sheetRevision, Vector2 markerPosSheet, float viewZoom)
    {
        // mappingData starts null and gains a value only through Set3dData.
        this.sheetDoc = sheetDoc;
        this.sheetRevision = sheetRevision;
        this.markerPosSheet = markerPosSheet;
        viewCenter = markerPosSheet;
        this.viewZoom = viewZoom;
        mappingData = null;
    }

    /// <summary> Contains Marker Mapping data for marker in sheet 3 </summary>
    public void Set3dData(SheetMarkerMappingData mappingData)
    {
        // Because this is a struct, the change affects only the variable it is called on; calling
        // it through a copy, such as a property's return value, changes just that copy.
        this.mappingData = mappingData;
    }
}
