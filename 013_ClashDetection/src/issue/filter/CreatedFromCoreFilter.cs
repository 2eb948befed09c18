/*
 * Filters markers by where they were created: on a sheet (2D), with a camera (3D), or neither. The
 * three ids are fixed and map to the nested Type enum. ConvertIds accepts only those ids and, on a
 * refresh, rebuilds currentSelection. MatchFilter classifies each marker into one Type and checks
 * it against that set under the current mode.
 */
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter;
    using Marker = vim.Marker;

public sealed class CreatedFromCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
{
    public const string by3dId = "3D";
    public const string by3dCaption = "3D";

    public const string by2dId = "2D";
    public const string by2dCaption = "2D";
    
    public const string byNoneId = "None";
    public const string byNoneCaption = "None";

    /// <summary>
    /// Maps each fixed id to its Type; ConvertIds uses it to fill currentSelection.
    /// </summary>
    public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>
    {
        { by3dId, Type.e3D },
        { by2dId, Type.e2D },
        { byNoneId, Type.None }
    };
    
    /// <summary>
    /// The valid ids; any other id is reported as missing.
    /// </summary>
    public static readonly HashSet<string> ids = new HashSet<string>(idToEnum.Keys);

    public enum Type
    {
        e3D,
        e2D,
        None
    }
    
    private HashSet<Type> currentSelection = new HashSet<Type>();
    /// <summary>
    /// A scratch list reused across calls and cleared at the start of each match.
    /// </summary>
    private List<Type> issueCorrespondsToTypes = new List<Type>();

    public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
    {
        // The entries are ordered 1 to 3; only the "None" caption is localized.
        yield return GetData(by3dId, by3dCaption, 1, false);
        yield return GetData(by2dId, by2dCaption, 2, false);
        yield return GetData(byNoneId, byNoneCaption, 3, true);
    }

    private ListFilterData<LocalizableData> GetData(string id, string caption, int order, bool localize)
    {
        HashSet<string> selectedIds = GetFoundIds();
        return new ListFilterData<LocalizableData> { 
            id = id,
            isSelected = selectedIds.Contains(id),
            orderString = order.ToString(), 
            specificData =
                new LocalizableData { 
                    caption = caption,
                    shouldLocalize = localize
                }
        };
    }

    protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();

        foreach (string id in idsSet)
        {
            if (ids.Contains(id))
            {
                existings.Add(id);
            }
            else
            {
                missings.Add(id);
            }
        }

        // Only ids that passed the check above reach here, so each lookup finds its Type.
        if (fillSelectedDataFromIds)
        {
            currentSelection.Clear();
            foreach (string id in existings)
            {
                if(idToEnum.TryGetValue(id, out Type type))
                {
                    currentSelection.Add(type);
                }
            }
        }
    }

    public override bool MatchFilter(Marker data)
    {
        if (!currentSelection.Any())
        {
            return true;
        }

        issueCorrespondsToTypes.Clear();
            
        Type defineType = Type.None;
        // The sheet test runs first, so a marker created on a sheet counts as 2D even if it has a
        // camera.
        if (MarkersHelper.IsMarkerCreatedOnSheet(data))
        {
            defineType = Type.e2D;
        }
        else if (data.Camera != null)
        {
            defineType = Type.e3D;
        }

        issueCorrespondsToTypes.Add(defineType);

        bool found = issueCorrespondsToTypes.Exists(issueType => currentSelection.Contains(issueType));
        // OR passes a marker whose type is selected, NOT passes one whose type is not; any other
        // mode fails every marker while a selection exists.
        bool result = filterMode == IssueFilterMode.OR && found ||
                      filterMode == IssueFilterMode.NOT && !found;
        return result;
    }
}
