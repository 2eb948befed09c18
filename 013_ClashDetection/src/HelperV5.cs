/*
 * Static helpers that link the scene's tree model to the UI: camera focus, search and property
 * conditions, selection and post-selection, link (head) loading, visual operations and appearance
 * sets. Most members read the tree model through the nullable treeModel property and do nothing,
 * or return null or OK, when no scene is built. The link-loading methods share one pattern: clear
 * the head marks, mark lowest heads, roll the marks up with FinalizeHeadAndChildsSelection, then
 * reload the 3D scene. Tree-model work that must block the UI is queued through
 * WindowWaitingForOperationsEnd, and results come back as TreeModelResult values.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Linq;
using System.Text;
using ralveto;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using ralveto.db;
using static ralveto.Utils;
using aux;
using amazon.lib;
using static SceneBuilder;
using PropsHelper;
using UnityEngine;
using UnityEngine.Serialization;
using System.Threading.Tasks;
using Evvirel.Clashes;
using vim;
using documents;
using UnityEngine.UI;
using ThreadPriority = System.Threading.ThreadPriority;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Debug = UnityEngine.Debug;

public static class HelperV5
{
	/// <summary>
	/// Row height for UI elements when the tablet setting is on; STANDALONE_ELEM_HEIGHT is used
	/// otherwise (see UIElementHeight).
	/// </summary>
	private const int TABLET_ELEM_HEIGHT = 32;
	private const int STANDALONE_ELEM_HEIGHT = 24;
	/// <summary>
	/// Read on every access, so it is null until SceneBuilder exists and follows any replacement of
	/// its tree model.
	/// </summary>
	static ITreeModel treeModel { get { return SceneBuilder.Instance?.TreeModel; } }

	/*
	 *	Path
	 */
	public	static	List<EntityID>		GetPath(EntityID entityId)	{ return treeModel?.GetPath(entityId); }


	/*
	 *	Condition\Flags
	 */
	public	static	PropertyCondition.FlagsEnum		GetDefaultPropertyConditionFlags()	{ return default(PropertyCondition.FlagsEnum); }
	/// <summary>
	/// Sets or clears the changed bits and keeps the other bits; the assignment only changes the
	/// local copy. Example: original 0101, changed 0100, state false gives 0001; state true with
	/// changed 0010 gives 0111.
	/// </summary>
	public	static	PropertyCondition.FlagsEnum		ChangePropertyConditionFlagsState(PropertyCondition.FlagsEnum originalFlags, PropertyCondition.FlagsEnum changedFlags, bool changedFlagsState)
	{
		if(changedFlagsState == false)		return originalFlags &= ~changedFlags;
		else								return originalFlags |=  changedFlags;
	}

	/*
	 *	Focus
	 */
	public	static	void	FocusOnCurrentSelection()	
	{
		// The stopwatch scope times the call; when nothing is focused, ExtInfo records why.
		using (var _ = LogStopwatch.New(nameof(FocusOnCurrentSelection), returnIfMainThread:false, subdivisionMs:10))
		{
			// If the selection has no bounding box, the camera is left where it is.
			if(treeModel != null  &&  treeModel.CountSelected > 0)
			{ if (treeModel.GetIsSelectedAABB(out var bb_min, out var bb_max))										
			  FocusOnBox(bb_min, bb_max); }
			else	_.ExtInfo = "no treeModel or CountSelected=0"; 	
		}
	}
	/// <summary>
	/// Does nothing when the entity has no bounding box.
	/// </summary>
	public	static	void	FocusOnElement(EntityID id)					
	{ if (treeModel.GetAABB(id, out var bb_min, out var bb_max))	
	  FocusOnBox(bb_min, bb_max); }			
	/// <summary>
	/// Fits the camera to the box while keeping its current viewing direction.
	/// </summary>
	public	static	void	FocusOnBox(Vector3 min, Vector3 max) 
	{ var cameraDir = UnityHelpers.CameraTransform.forward;
	  Singleton<AdvancedCamera>.Instance.FitCameraByAABB(cameraDir, min, max, false); }			


	/*
	 *	Conversion
	 */
	public static List<PropertyCondition> Convert(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
	{
		// AttribValues missing an attribute or a value give null and are left out, so the result
		// may be shorter than the input.
		var conditions = new List<PropertyCondition>();
		for (int i = 0; i < attribValues.Count; i++)
		{
			var cond = Convert(attribValues[i], flags);
			if (cond != null)	conditions.Add(cond);
		}
		return conditions;
	}
	/// <summary>
	/// Builds an "equals" test on the attribute's category and property, with its single value
	/// typed by the attribute's value type. Returns null when the attribute or value is missing.
	/// </summary>
	public static PropertyCondition Convert(AttribValue attribv, PropertyCondition.FlagsEnum flags)
	{
		if (attribv != null && attribv.Attrib != null && attribv.Value != null)
		{
			var category	= attribv.Attrib.CategoryAsNameType;
			var property	= attribv.Attrib.PropertyAsNameType;
			var dataType	= new PropertyCondition.DataType(
				attribv.Attrib.ValueTypeAsDataTypeEnum,
				new List<Value>() { attribv.Value });
			var test		= PropertyCondition.TestEnum.equals;
			return new PropertyCondition(flags, category, property, dataType, test);
		}
		return null;
	}
	
	/// <summary>
	/// Builds the copy from condition.create() rather than sharing the instance; returns null when
	/// there are no section cuts.
	/// </summary>
	public static SectionBoxCondition Duplicate(SectionBoxCondition condition)
	{
		if (condition != null && condition.Sectioncuts != null)
		{
			return new SectionBoxCondition(condition.create());
		}
		return null;
	}

	public	static Sprite	GetIconForEntity(EntityID entityId, bool allowUnloadedLinkIcon)
	{
		// Falls back to the Project node type when SceneProps is missing or gives no type.
		var entityNodeType =	SceneProps.Instance?.GetNodeType(entityId) ?? HierarchyNodeType.Project;
		return aux.Singleton<SerializedDataHolder>.Instance.objectsTreeData.GetSprite(entityNodeType, entityId, allowUnloadedLinkIcon);
	}

	/// <summary>
	/// Wraps a reference to the search set with no inline Set; returns null when the set has no
	/// reference, and JoinConditionsByOperation then drops it.
	/// </summary>
	public static SetCondition Convert(vim.MarkerSearchSet vimSearchSet)
	{
		if (vimSearchSet != null)
		{
			var setRef = vim.Marker.api.SearchSets.GetSetRef(vimSearchSet);
			if (setRef != null) { return new SetCondition(setRef, null); }
		}
		return null;
	}
	
	public static string TryGetSearchSetDisplayName(vim.MarkerSearchSet mss, SetRef setRef) => TryGetSearchSetDisplayName(mss, setRef?.Path);
	/// <summary>
	/// Name priority: the marker set's own name (an empty string if that name is null, with no
	/// fallback), then the last path segment, then the localized "Untitled".
	/// </summary>
	public static string TryGetSearchSetDisplayName(vim.MarkerSearchSet mss, List<string> path)
	{
		if (mss != null)        return mss.Name ?? string.Empty;
		else if (path != null && 
		            path.Count >0) 	return path[path.Count - 1];
		else					    return UserText.GetLocalizedString("Untitled");			
	}
	/// <summary>
	/// A set that is not loaded gives a null marker set, so the name comes from the stored path.
	/// </summary>
	public static string	GetSearchSetName(SSearchSetRef clashesSetRef) => TryGetSearchSetDisplayName(vim.Marker.api.SearchSets.GetLoaded(clashesSetRef.GUID), clashesSetRef.path);
	public static string	GetSearchSetName(SetRef setRef) => TryGetSearchSetDisplayName(vim.Marker.api.SearchSets.GetLoaded(setRef.GUID), setRef);

	static StringBuilder	names_buffer    = new(2048);
	/// <summary>
	/// Shared scratch list for the link operations below; each one clears it before and after use.
	/// </summary>
	static List<EntityID>	lowestHeadsBuffer = new List<EntityID>();
	
	/// <summary>
	/// Gives a one-line trace of a token expression: each token is preceded by a space, brackets
	/// become braces, and conditions are shown as "COND:" plus the condition type. Example:
	/// LeftBracket, Condition, RightBracket gives " { COND:&lt;type&gt; }".
	/// </summary>
	public static string	GetExpressionTokensLogString(List<Set.Token> expression)
	{
		var s = new StringBuilder();

		foreach (var t in expression)
		{   s.Append(' ');
			switch (t.Type)
			{				
				case Set.TokenEnum.LeftBracket:		s.Append('{');				break;
				case Set.TokenEnum.RightBracket:		s.Append('}');				break;
				case Set.TokenEnum.Condition:       s.Append("COND:"); s.Append(t.condition.ConditionType.ToString());     break;				
    			default:							s.Append(t.Type.ToString());	break; 
			}
		}
		return s.ToString();
	}
	
	public static Set				GetSearchSetFromTokens(List<Set.Token> tokens, bool prune, Set.ResolutionEnum filter)
	{
		return new Set(prune, filter, tokens);
	}

	/// <summary>
	/// The SetCondition holds the built Set inline and has no reference to a saved search set.
	/// </summary>
	public static SetCondition	GetSetConditionFromTokens(List<Set.Token> expression, bool prune, Set.ResolutionEnum filter)
	{
		var set = GetSearchSetFromTokens(expression, prune, filter);
		return new SetCondition(Ref: null, set);
	}

	/// <summary>
	/// Has three outcomes. With a property and either an operation that takes no value or at least
	/// one value, it builds a full condition. With a property but no values for a value-taking
	/// operation, the property is dropped and only the value type is kept. With no property, only
	/// the category and test remain.
	/// </summary>
	public	static	PropertyCondition	CreatePropertyCondition(PropertyConditionData data, PropertyCondition.FlagsEnum flags)
	{
		var           category	= data.Category?.NameType;
		var           property	= data.Property?.ToNameType();
		// A missing operation gives the "never" test.
		var           test		= data.Operation?.Test ?? PropertyCondition.TestEnum.never;
		if(data.Property != null)
		{ if(data.Operation.SupportsValue == false  ||
			 (data.Values != null  &&  data.Values.Count > 0))
			{
				// Each entry's Value is copied into a new list in order; a null Values list gives
				// a null list.
				var values  = data.Values?.Select(x => x.Value).ToList();
				var dataType= new PropertyCondition.DataType(GetDataType(data.Property.ValueType), values);
				
				return new PropertyCondition(flags, category, property, dataType, test);
			}}
	    if(data.Property != null)
		{
			var dataType = GetDataType(data.Property.ValueType);		
			return new PropertyCondition(flags, category, null, new PropertyCondition.DataType(dataType, null), test);
		}
		return  new PropertyCondition(flags, category, null, null, test);
	}

	public static string GetCaption(this AttribBase.ValueType valueType)     => GetCaption(GetDataType(valueType));
	/// <summary>
	/// IdentifierString has no case here and falls to default, so it gets an empty caption.
	/// </summary>
	public static string GetCaption(this PropertyCondition.DataType.TypeEnum dataType)
	{
		switch (dataType)    
		{   case PropertyCondition.DataType.TypeEnum.Double:	return UserText.PropertyDataTypeDouble;
			case PropertyCondition.DataType.TypeEnum.Bool:	return UserText.PropertyDataTypeBool;
			case PropertyCondition.DataType.TypeEnum.DisplayString:	return UserText.PropertyDataTypeDisplayString;
			case PropertyCondition.DataType.TypeEnum.Time:	return UserText.PropertyDataTypeTime;
			case PropertyCondition.DataType.TypeEnum.Linear:	return UserText.PropertyDataTypeLinear;
			case PropertyCondition.DataType.TypeEnum.Angle:	return UserText.PropertyDataTypeAngle;
			case PropertyCondition.DataType.TypeEnum.Area:	return UserText.PropertyDataTypeArea;
			case PropertyCondition.DataType.TypeEnum.Volume:	return UserText.PropertyDataTypeVolume;
			case PropertyCondition.DataType.TypeEnum.Long:	return UserText.PropertyDataTypeLong;			
			case PropertyCondition.DataType.TypeEnum.None:	return UserText.None;
			default:														return string.Empty;
		}
	}

	/// <summary>
	/// Maps attribute value types to condition data types; None, Binary and unlisted types all map
	/// to None.
	/// </summary>
	private static PropertyCondition.DataType.TypeEnum GetDataType(AttribBase.ValueType valueType)
	{
		switch (valueType)
		{   case AttribBase.ValueType.Bool:	        return PropertyCondition.DataType.TypeEnum.Bool;
			case AttribBase.ValueType.Double:	        return PropertyCondition.DataType.TypeEnum.Double;
			case AttribBase.ValueType.DoubleLength:	        return PropertyCondition.DataType.TypeEnum.Linear;
			case AttribBase.ValueType.DoubleAngle:	        return PropertyCondition.DataType.TypeEnum.Angle;
			case AttribBase.ValueType.DoubleArea:	            return PropertyCondition.DataType.TypeEnum.Area;
			case AttribBase.ValueType.DoubleVolume:	        return PropertyCondition.DataType.TypeEnum.Volume;
			case AttribBase.ValueType.DateTime:	            return PropertyCondition.DataType.TypeEnum.Time;
			case AttribBase.ValueType.Int64:	        return PropertyCondition.DataType.TypeEnum.Long;
			case AttribBase.ValueType.DisplayString:	return PropertyCondition.DataType.TypeEnum.DisplayString;
			case AttribBase.ValueType.IdentifierString:	        return PropertyCondition.DataType.TypeEnum.IdentifierString;
			case AttribBase.ValueType.None:
			case AttribBase.ValueType.Binary:
			default:					                return PropertyCondition.DataType.TypeEnum.None;
		}
	}


    /// <summary>
    /// Marks every lowest head for loading and then rolls the marks up to parent heads. It does not
    /// reload the scene itself.
    /// </summary>
    public static void		PrepareAllHeadsToBeLoaded()
    {
	    if(treeModel != null)
	    {
		    treeModel.ClearSelectedHeads();

		    foreach(var head in GetAllLowestHeads())
				treeModel.SetIsSelectedHead(head, true);

		    foreach(var child in treeModel.GetChildren(EntityID.Empty))
		    {   FinalizeHeadAndChildsSelection(child);                  
		    }
	    }
    }

    /// <summary>
    /// When the saved state says all heads were loaded, every lowest head is marked; otherwise each
    /// one takes its own saved loaded flag.
    /// </summary>
    public	static	void		RestoreAllHeadsLoadState()
    {    
	    if(treeModel != null)
	    {
		    treeModel.ClearSelectedHeads();
    
		    var allLowestLinks = GetAllLowestHeads();    
		    bool canLoadHeads2 = treeModel.Saved_IsAllHeadsLoaded();

		    foreach(var head in allLowestLinks)					
			    treeModel.SetIsSelectedHead(head, canLoadHeads2 || treeModel.Saved_IsHeadLoaded(head));  

            foreach(var child in treeModel.GetChildren(EntityID.Empty))
            {   FinalizeHeadAndChildsSelection(child);     }
	    }
    }

    /// <summary>
    /// Adds the selection to what is loaded: each collected lowest head stays marked if it is
    /// already loaded or was marked from the selection. The scene is then reloaded with undo/redo.
    /// </summary>
    public static void		LoadLinksByCurrentSelection()
    {
	    if(treeModel != null)
	    {
		    // Clearing first matters because the later passes only set marks on heads they visit;
		    // without it, marks from an earlier pass could carry over.
		    treeModel.ClearSelectedHeads();

		    lowestHeadsBuffer.Clear();
		    var             rootChilds = treeModel.GetChildren(EntityID.Empty);
		    foreach(var queue in rootChilds)
			    RefreshSelectionAndCollectLowestHeads(queue, lowestHeadsBuffer);
 
		    foreach(var lowest in lowestHeadsBuffer)
			    treeModel.SetIsSelectedHead(lowest, treeModel.IsHeadLoaded(lowest) || treeModel.GetIsSelectedHead(lowest));

            foreach(var child in rootChilds)
            {   FinalizeHeadAndChildsSelection(child);                  
            }
            lowestHeadsBuffer.Clear();
            Scene3DHelper.Reload3dScene(true);
        }
    }


    /// <summary>
    /// Removes the selection from what is loaded: a lowest head stays marked only if it is loaded
    /// and was not marked from the selection.
    /// </summary>
    public static void		UnloadLinksByCurrentSelection()
    {
	    if(treeModel != null)
	    {
		    treeModel.ClearSelectedHeads();

		    lowestHeadsBuffer.Clear();
		    var             rootChilds = treeModel.GetChildren(EntityID.Empty);
		    foreach(var queue in rootChilds)
			    RefreshSelectionAndCollectLowestHeads(queue, lowestHeadsBuffer);
 
		    foreach(var lowest in lowestHeadsBuffer)
			    treeModel.SetIsSelectedHead(lowest, treeModel.IsHeadLoaded(lowest) && treeModel.GetIsSelectedHead(lowest) == false);

            foreach(var child in rootChilds)
            {   FinalizeHeadAndChildsSelection(child);                  
            }
		    lowestHeadsBuffer.Clear();
		    Scene3DHelper.Reload3dScene(true);
        }
    }

    /// <summary>
    /// Keeps only the marks set from the selection by RefreshSelectionAndCollectLowestHeads; lowest
    /// heads outside the selection stay unmarked after the clear, so they are unloaded on reload.
    /// </summary>
    public static void		UnloadAllLinksExceptCurrentSelection()
    {
	    if(treeModel != null)
	    {
		    treeModel.ClearSelectedHeads();

		    lowestHeadsBuffer.Clear();
		    var             rootChilds = treeModel.GetChildren(EntityID.Empty);
		    foreach(var queue in rootChilds)
			    RefreshSelectionAndCollectLowestHeads(queue, lowestHeadsBuffer);
 
		    foreach(var child in rootChilds)
				FinalizeHeadAndChildsSelection(child);

		    lowestHeadsBuffer.Clear();
		    Scene3DHelper.Reload3dScene(true);
        }
    }

    /// <summary>
    /// A null set leaves every lowest head unmarked. The callback runs even when there is no tree
    /// model, so callers always get it.
    /// </summary>
    public static void	ReloadLinksByLowestLinksState(HashSet<EntityID> lowestLoadedHeads, bool addToUndoRedo, Action finishCallback)
    {
	    if(treeModel != null)
	    {
		    treeModel.ClearSelectedHeads();

		    foreach(var lowest in GetAllLowestHeads())
		    {   bool canLoadHead = lowestLoadedHeads?.Contains(lowest) ?? false;			
			    treeModel.SetIsSelectedHead(lowest, canLoadHead);
		    }
		    
            foreach(var child in treeModel.GetChildren(EntityID.Empty))
            {   FinalizeHeadAndChildsSelection(child);                      
            }
            Scene3DHelper.Reload3dScene(addToUndoRedo, finishCallback);
	    }
	    else
	    {   finishCallback?.Invoke();}
    }

    /// <summary>
    /// Gives the lowest heads that are loaded now, as a set in the form
    /// ReloadLinksByLowestLinksState takes.
    /// </summary>
    public static HashSet<EntityID>	GetLowestLinks_IsHeadLoaded()
    {
	    var lowestLinks = new HashSet<EntityID>();
	    if(SceneProps.Instance != null)
	    {   foreach(var lowest in GetAllLowestHeads())
		    {   if(SceneProps.Instance.IsHeadLoaded(lowest))
			    lowestLinks.Add(lowest);
		    }}
	    return lowestLinks;
    }

    /// <summary>
    /// Same as above, but for lowest heads whose selected-head mark is set rather than those that
    /// are loaded.
    /// </summary>
    public static HashSet<EntityID>	GetLowestLinks_IsSelectedHead()
    {
	    var lowestLinks = new HashSet<EntityID>();
	    if(SceneProps.Instance != null)
	    {   foreach(var lowest in GetAllLowestHeads())
		    {   if(SceneProps.Instance.GetIsSelectedHead(lowest))
			    lowestLinks.Add(lowest);
		    }}
	    return lowestLinks;
    }

    /// <summary>
    /// Post-order roll-up: a lowest head reports its own mark, a higher head is marked if any head
    /// below it is, and non-heads report false and are left alone. Example: head A with lowest
    /// heads B (marked) and C (not) gives A marked and returns true.
    /// </summary>
    private static bool		FinalizeHeadAndChildsSelection(EntityID entity)
    {
	    var childSelected = false;
	    if(treeModel != null  &&  treeModel.IsHead(entity))
	    {
		    if(treeModel.IsLowestHead(entity))
			    childSelected |= treeModel.GetIsSelectedHead(entity);
		    else
		    {
			    foreach(var child in treeModel.GetChildren(entity))
				    childSelected |= FinalizeHeadAndChildsSelection(child);                
		    }
		    treeModel.SetIsSelectedHead(entity, childSelected);
	    }
	    return childSelected;
    }

    /// <summary>
    /// Walks heads from the given entity. A selected head marks and collects all lowest heads under
    /// it. An unselected lowest head is collected and marked only if some of its children are
    /// selected. Other heads are recursed into.
    /// </summary>
    private static void RefreshSelectionAndCollectLowestHeads(EntityID entity, List<EntityID> lowestHeads)
    {  
	    if(treeModel != null  &&  treeModel.IsHead(entity))
	    {
		    if(treeModel.GetIsSelected(entity))
		    {   foreach(var lowest in GetLowestHeads(entity))
		        {   treeModel.SetIsSelectedHead(lowest, true);
		            lowestHeads.Add(lowest);                        
		        }
		    }
		    else if(treeModel.IsLowestHead(entity))
		    {   lowestHeads.Add(entity);
			    bool hasSelectedChilds = treeModel.GetIsAnyChildsSelected(entity);
			    treeModel.SetIsSelectedHead(entity, hasSelectedChilds);
		    }
		    else
		    {   foreach(var child in treeModel.GetChildren(entity))
				    RefreshSelectionAndCollectLowestHeads(child, lowestHeads);
		    }
	    }
    }

	/*
     *	Post Selection Diff
     */
    public interface IPostSelectionCountStrategy
    {
	    /// <summary>
	    /// Scroll position kept per strategy instance for a selection inspector; null when none is
	    /// stored.
	    /// </summary>
	    float?	SelectionInspectorScrollPos  {get; set;}
		/// <summary>
		/// Returns the current selection, the post-selection to show and the entity list that
		/// RestoreSelectionAndPostSelection_WithBlockUI needs to rebuild it.
		/// </summary>
		void					GetPostSelectionStrategyDiff(			out SmartSelection selection, out SmartSelection postSelection, out List<EntityID> diffItems);
		bool					IsTooManyCustomPostSelected();
		Task					RestoreSelectionAndPostSelection_WithBlockUI(NN<SmartSelection> selection, List<EntityID> diffItems);
		SmartSelection			TryGetPostSelection();
    }
    /// <summary>
    /// Used when every selected item is also post-selected: the post-selection is the selection
    /// itself and no diff is kept.
    /// </summary>
    public class PostSelectionSameAsSelection : IPostSelectionCountStrategy
    {	public	float?	SelectionInspectorScrollPos {get;set;}
		void			IPostSelectionCountStrategy.GetPostSelectionStrategyDiff(			out SmartSelection selection, out SmartSelection postSelection, out List<EntityID> diffItems)
		{ selection = treeModel.GetCurrentSelection(); postSelection = selection; diffItems = new List<EntityID>(); }
		bool			IPostSelectionCountStrategy.IsTooManyCustomPostSelected()		{ return false; }
		async	Task	IPostSelectionCountStrategy.RestoreSelectionAndPostSelection_WithBlockUI(NN<SmartSelection> selection, List<EntityID> diffItems)
		{
			await SetSelection_WithBlockUI($"RestoreSelectionAndPostSelection ", selection);
			PostSelectAll();
		}
		SmartSelection	IPostSelectionCountStrategy.TryGetPostSelection()	 			{ return treeModel.GetCurrentSelection(); }
    }
    /// <summary>
    /// Used when fewer than 500 items are post-selected: diffItems holds all post-selected
    /// entities, and restoring post-selects exactly those after setting the selection.
    /// </summary>
    public class PostSelectionLessThenLimit : IPostSelectionCountStrategy
    {	public	float?	SelectionInspectorScrollPos {get;set;}
		void			IPostSelectionCountStrategy.GetPostSelectionStrategyDiff(			out SmartSelection selection, out SmartSelection postSelection, out List<EntityID> diffItems)
		{ selection = treeModel.GetCurrentSelection(); postSelection = GetSelectionFromPostSelection(out diffItems); }
		bool			IPostSelectionCountStrategy.IsTooManyCustomPostSelected()		{ return false; }
		async	Task	IPostSelectionCountStrategy.RestoreSelectionAndPostSelection_WithBlockUI(NN<SmartSelection> selection, List<EntityID> diffItems)
		{	await SetSelection_WithBlockUI($"RestoreSelectionAndPostSelection", selection);
			PostSelect(diffItems, true);
		}
		SmartSelection	IPostSelectionCountStrategy.TryGetPostSelection()				{ return GetSelectionFromPostSelection(out var _); }
    }
    /// <summary>
    /// Used when fewer than 500 selected items are not post-selected: diffItems holds those items,
    /// and restoring post-selects all and then clears just them.
    /// </summary>
    public class PostSelectionDiff : IPostSelectionCountStrategy
    {	public	float?	SelectionInspectorScrollPos {get;set;}
		void			IPostSelectionCountStrategy.GetPostSelectionStrategyDiff(			out SmartSelection selection, out SmartSelection postSelection, out List<EntityID> diffItems)
		{ selection = treeModel.GetCurrentSelection(); postSelection = GetSelectionDiffPostSelection(out diffItems); }
		bool			IPostSelectionCountStrategy.IsTooManyCustomPostSelected()		{ return false; }
		async	Task	IPostSelectionCountStrategy.RestoreSelectionAndPostSelection_WithBlockUI(NN<SmartSelection> selection, List<EntityID> diffItems)
		{	await SetSelection_WithBlockUI($"RestoreSelectionAndPostSelection", selection);
			PostSelectAll();
			PostSelect(diffItems, false);			
		}
		SmartSelection	IPostSelectionCountStrategy.TryGetPostSelection()				{ return GetSelectionDiffPostSelection(out var _); }
    }
    /// <summary>
    /// Used when both lists are too large to keep: nothing is captured, and restoring does nothing.
    /// </summary>
    public class PostSelectionTooMany : IPostSelectionCountStrategy
    {	public	float?	SelectionInspectorScrollPos {get;set;}
		void			IPostSelectionCountStrategy.GetPostSelectionStrategyDiff(			out SmartSelection selection, out SmartSelection postSelection, out List<EntityID> diffItems)
		{ selection = postSelection = null; diffItems = new List<EntityID>(); }
		bool			IPostSelectionCountStrategy.IsTooManyCustomPostSelected()		{ return true; }
		Task			IPostSelectionCountStrategy.RestoreSelectionAndPostSelection_WithBlockUI(NN<SmartSelection> selection, List<EntityID> diffItems)
		{	return Task.CompletedTask;
		}
		SmartSelection	IPostSelectionCountStrategy.TryGetPostSelection()				{ return null; }
    }
    /// <summary>
    /// Picks the cheapest form to record. Example: 10000 selected and 9700 post-selected are
    /// unequal, and 9700 is not under 500, but the gap of 300 is, so PostSelectionDiff is chosen.
    /// </summary>
    public static IPostSelectionCountStrategy GetPostSelectionCountStrategy()
    {            
	    int countQueue  = treeModel.CountSelected;
	    int countPolled = treeModel.CountPostSelected;
	    if(countQueue == countPolled)           	return new PostSelectionSameAsSelection();
	    else if(countPolled < 500) 	return new PostSelectionLessThenLimit();
	    else if(countQueue-countPolled < 500)	return new PostSelectionDiff(); 
	    else																				return new PostSelectionTooMany();
    }
    static private void PostSelectAll()
    {
	    // Post-selects the whole selection in one range call, from index 0 over CountSelected
	    // items.
	    using(new CollectChangedVisualState())
	    {   treeModel.SetPostSelectedFromSelected(0, treeModel.CountSelected); }
    }
    static private void PostSelect(List<EntityID> diffItems, bool value)
    {
	    using(new CollectChangedVisualState())
	    {   foreach(var item in diffItems){ treeModel.SetIsPostSelected(item, value);  }}
    }
    /// <summary>
    /// Queues the selection as a single visual operation with NONE data behind the blocking UI and
    /// returns the tree model's result.
    /// </summary>
    public static async Task<TreeModelResult>		SetSelection_WithBlockUI(string name, NN<SmartSelection> sel)
    {
	    return await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation<TreeModelResult>(name, 	
		    () => {	var visualWrapper = VisualOperation.SafeCreate(sel.nn, VisualOpData.NONE);
			           return SceneBuilder.Instance?.TreeModel.AddVisualOperationsAsync(new List<VisualOperation>() { visualWrapper });
		    });
    }    

    /// <summary>
    /// Collects items that are selected but not post-selected, in the current selection's mode.
    /// </summary>
    static SmartSelection	GetSelectionDiffPostSelection(out List<EntityID> entitiesBuffer)
    {
	    entitiesBuffer = new List<EntityID>();
	    if (treeModel != null) 
		{   treeModel.GetAllSelectedAndNotPostSelected(entitiesBuffer);
			return new SmartSelection(treeModel.GetCurrentSelection().Mode, new List<Condition>() { new SelectionCondition(SelectionCondition.OperationEnum.Add, entitiesBuffer) }); }
	    return null;
    }
    /// <summary>
    /// Collects all post-selected items into a Below-mode selection; the same list is returned
    /// through entitiesBuffer.
    /// </summary>
    static SmartSelection	GetSelectionFromPostSelection(out List<EntityID> entitiesBuffer)
    {
	    entitiesBuffer			= new List<EntityID>();
	    if (treeModel != null) 
		{   var mode						= SmartSelectionCondition.ModeEnum.Below;
			treeModel.GetAllPostSelected(entitiesBuffer);						
			var selectionCondition			= new SelectionCondition(SelectionCondition.OperationEnum.Add, entitiesBuffer);		
			return new SmartSelection(mode, new List<Condition>() { selectionCondition }); 	}
	    return null;
    }
	
	/// <summary>
	/// Returns null without a tree model; otherwise a Below-mode selection holding just this
	/// entity.
	/// </summary>
	public static	SmartSelection		GetSelection(EntityID entity)
	{
	    if (treeModel != null) 
		{   var mode						= SmartSelectionCondition.ModeEnum.Below;
			var selectionCondition			= new SelectionCondition(SelectionCondition.OperationEnum.Add, new List<EntityID>() { entity });		
			return new SmartSelection(mode, new List<Condition>() { selectionCondition }); 	}
	    return null;
    }
	public static Set.Token CreateConditionToken(Condition condition)
	{
		return new Set.Token(Set.TokenEnum.Condition, condition);
	}
	public static List<Set.Token> CreateSearchSetsTokensViaOr(List<vim.MarkerSearchSet> list)
	{
		return JoinConditionsByOperation(list.Select(searhSet => Convert(searhSet)), Set.TokenEnum.OR);
	}

	/// <summary>
	/// Puts op between the non-null conditions and skips nulls. Example: [c1, null, c2] with OR
	/// gives [c1, OR, c2]. Empty or all-null input gives an empty list. Operator tokens carry a
	/// null condition.
	/// </summary>
	public static List<Set.Token> JoinConditionsByOperation(IEnumerable<Condition> list, Set.TokenEnum op)
	{
		var tokens = new List<Set.Token>();
		bool isFirstElement = true;
		foreach (var condition in list)
		{
			if (condition != null)
			{
				if (!isFirstElement)
				{
					tokens.Add(new Set.Token(op, null));				
				}
				tokens.Add(new Set.Token(Set.TokenEnum.Condition, condition));
				isFirstElement = false;
			}
		}

		return tokens;
	}

	/// <summary>
	/// Selects entities matching every given attribute value: an AND of "equals" conditions, with
	/// no pruning and Any resolution.
	/// </summary>
	public static void FindSameProps(List<AttribValue> list, bool expandTreeToSelection, bool showWarningIfNothingFound)
	{
		bool prune = false;
		var filter                                   = Set.ResolutionEnum.Any;
		var condition                                = GetSetConditionFromTokens(JoinConditionsByOperation(Convert(list, default(PropertyCondition.FlagsEnum)), Set.TokenEnum.AND), prune, filter);
		ApplySearchToScene(condition, expandTreeToSelection, showWarningIfNothingFound);
	}

	public static VisualOperation GetColorAllWhiteVOP()
	{
		// A single condition on the node-type attribute's category with the attrib test and no
		// property or value, colored opaque white (255,255,255,255).
		PropertyCondition.FlagsEnum flags		= default(PropertyCondition.FlagsEnum);
		PropertyCondition.NameType category		= EntityAttributes.EvvirelNodeTypeAttrib.CategoryAsNameType;
		PropertyCondition.TestEnum test			= PropertyCondition.TestEnum.attrib;
		var propertyCondition					= new PropertyCondition(flags, category, null, null, test);
		var tokens	                     		= new List<Set.Token>() { new (Set.TokenEnum.Condition, propertyCondition) };
		var ress						        = Set.ResolutionEnum.Any;
		var selection                           = new SmartSelection(SmartSelectionCondition.ModeEnum.Below,  			
										          new List<Condition>() 		{ GetSetConditionFromTokens(tokens, prune: false, filter: ress)});    				
		var data                                = VisualOpData.CreateColor(new UnityEngine.Color32(255,255,255,255));			                                         
		return VisualOperation.SafeCreate(selection, data);
	}

	/// <summary>
	/// async void, so callers cannot await it; the outcome arrives only through the optional
	/// callback, which each path invokes once.
	/// </summary>
	public static async void ApplySearchToScene(Condition condition, bool expandTreeToSelection, bool showWarningIfNothingFound, Action<ObjectsTreeFindPanel.SearchResult> callback = null, string additionalNothingFoundedCaption = "")
	{
		if (treeModel != null)
		{
			var result = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation<TreeModelResult>("ApplySearchToScene", () => 
				treeModel?.SetIsSelectedAsync(condition));			
			if(result != TreeModelResult.OK)
			{   Trace.Error(string.Format(UserText.GetLocalizedString("Selection operation failed: {0}"), result));
			    callback?.Invoke(ObjectsTreeFindPanel.SearchResult.SelectionFailed); }
			else
			{	if (expandTreeToSelection)	LSingleton<V50.ObjectsTree>.Instance.ExpandToCurrentSelection();
				// The count is read after the selection is applied, so zero means the search
				// matched nothing.
				if ((treeModel?.CountSelected ?? 0) == 0)
				{	if(showWarningIfNothingFound) Trace.Information(UserText.NoItemsFoundOnCurrentSearchConditions + additionalNothingFoundedCaption);
				  callback?.Invoke(ObjectsTreeFindPanel.SearchResult.NoItemsFound);}                                                              
				else
				  callback?.Invoke(ObjectsTreeFindPanel.SearchResult.Ok);
			}
		}
		else
		{
			Debug.LogError($"Exception : {nameof(ApplySearchToScene)} scene not laoded");
			callback?.Invoke(ObjectsTreeFindPanel.SearchResult.NoTreeModel);
		}
	}

	/// <summary>
	/// Connection failures get a fixed message; other results show the result name, plus the user
	/// info when present, as "Result: info". The set's name is added when it is not empty.
	/// </summary>
	public static string GetSearchSetLoadErrorCaption(vim.MarkerSearchSet mss, ResultInfo resultInfo)
	{
		string errCodeStr;
		if(resultInfo.res == Result.InternetProblems ||
				resultInfo.res == Result.FailureResponse)
			errCodeStr= UserText.CheckYourInternetConnection;
		else if(string.IsNullOrEmpty(resultInfo.UserInfo))
			errCodeStr=resultInfo.res.ToString();
		else
			errCodeStr=string.Format("{0}: {1}", resultInfo.res.ToString(), resultInfo.UserInfo);

		var msName =					mss.Name;
		var retval =					string.IsNullOrEmpty(msName) 
			? 								string.Format(UserText.FailedToLoadSearchSetReasonFormat    , errCodeStr)
			: 								string.Format(UserText.FailedToLoadSearchSetNameReasonFormat, msName, errCodeStr);
		return retval;
	}

    public static async Task<TreeModelResult> SelectClashesAndExpandToSelectionAsync(vim.Marker clash, int? index)
	{
		TreeModelResult taskResult;
		// All entities are unselected inside the same change scope as the queued clash selection.
		using (new CollectChangedVisualState())
		{
			treeModel?.UnSelectedAll();
			taskResult = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation<TreeModelResult>("Select clashes", () => treeModel?.SetIsSelectedClashAsync(clash,index));			
		}
		if (taskResult  is TreeModelResult.OK) LSingleton<V50.ObjectsTree>.Instance.ExpandToCurrentSelection();
		else									Debug.LogError($"SelectClashesAndExpandToSelection: {taskResult}");
		return taskResult;
	}
	
	public static SearchSetStatusUtil searchSetStatusUtil = new SearchSetStatusUtil();

	public static bool UseTabletSetting => GlobalObservers.Is_Tablet.Value;
    public static bool IsCheckboxesRequired => UseTabletSetting;
    /// <summary>
    /// 32 when the tablet setting is on, 24 otherwise.
    /// </summary>
    public static int UIElementHeight => UseTabletSetting ? TABLET_ELEM_HEIGHT : STANDALONE_ELEM_HEIGHT;

	/// <summary>
	/// async void: failures are only logged. The extra task still runs after a failed operation.
	/// </summary>
	public static async void	AddVisualOperationsAsync_WithBlockerUI(List<VisualOperation> vops, bool preserveCurrentSelection, Func<Task> extraTask_WithBlockerUI = null)
	{
		var selectingResult = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation<TreeModelResult>("AddVisualOperations", () =>
		{   if(preserveCurrentSelection)  vops =  PreserveCurrentSelection(vops);
			return treeModel?.AddVisualOperationsAsync(vops);			
		});
		if(selectingResult != TreeModelResult.OK)
			                    Debug.LogError($"Can't add visual operation. Error: {selectingResult}");
		var extraTask = extraTask_WithBlockerUI?.Invoke();
		if(extraTask != null)
		                         await extraTask;
	}
    public static async Task<TreeModelResult>	SetVisualOperationsAsync_WithBlockerUI(List<VisualOperation> vops, bool preserveCurrentSelection)
    {
		return (await WindowWaitingForOperationsEnd.EnqueueThreadingOperation<TreeModelResult>(nameof(SetVisualOperationsAsync_WithBlockerUI), (cancelToken) => {
				   return SetVisualOperationsAsync(cancelToken, vops, preserveCurrentSelection);    
		}));
    }

	/// <summary>
	/// Without a tree model this returns OK and applies nothing.
	/// </summary>
	public static async Task<TreeModelResult>  SetVisualOperationsAsync(CancellationToken cancelTokenParam, List<VisualOperation> vops, bool preserveCurrentSelection)
	{	if (treeModel != null)
		{
			if(preserveCurrentSelection)   vops = PreserveCurrentSelection(vops);            
			var cancelToken  = CreateAndLinkTreeModelCancelToken(cancelTokenParam);
			return await treeModel?.SetVisualOperationsAsync(vops, cancelToken);
		}		
		return TreeModelResult.OK;
	}
	
	/// <summary>
	/// Cancelling the given token asks the tree model to cancel; if the token is already cancelled,
	/// Register runs the callback at once.
	/// </summary>
	public static TreeModelCancelToken CreateAndLinkTreeModelCancelToken(CancellationToken cancelTokenParam)    
	{
		var treeModelCancelToken		   = new TreeModelCancelToken();		
		cancelTokenParam.Register(() =>    { SceneBuilder.Instance?.TreeModel.RequestCancel(treeModelCancelToken); });
		return treeModelCancelToken;
	}    

	/// <summary>
	/// The local treeModel hides the static property and is read once from SceneBuilder.
	/// </summary>
	public static async Task<TreeModelResult>	ReplaceIsolationAndApply(VisualOperation isolationOP)
    {
		var treeModel =					SceneBuilder.Instance?.TreeModel;
		if(treeModel == null)			return TreeModelResult.OK;

		var vops =						treeModel.GetVisualOperations() ?? new List<VisualOperation>();
		// Every isolate and isolate-in-transparency operation is removed, and the new isolation
		// goes first. A null isolationOP only removes them.
		RemoveIsolationAndPlaceAsFirst(isolationOP, vops);
		return await treeModel?.SetVisualOperationsAsync(vops);
    }
	public static void	RemoveIsolationAndPlaceAsFirst(VisualOperation isolationOP, List<VisualOperation> vops)
	{
		RemoveIsolateOperations(vops);
		if(isolationOP != null) 	vops?.Insert(0, isolationOP);
	}
	public static void	RemoveIsolateOperations(List<VisualOperation> vops)
	{
		vops?.RemoveAll(v=>v.Op == VisualOperationEnum.Isolate || v.Op == VisualOperationEnum.IsolateInTransparency);
	}
	/// <summary>
	/// Removes operations whose kind is None, the kind PreserveCurrentSelection uses for the
	/// selection.
	/// </summary>
	public static void	RemoveSelectOperations(List<VisualOperation> vops)
	{
		vops?.RemoveAll(v=>v.Op == VisualOperationEnum.None);
	}

	/// <summary>
	/// Returns a new list without None operations, plus one None operation for the current
	/// selection at the end. Without a tree model, selection entries are dropped and none is added.
	/// Null input gives null.
	/// </summary>
	public	static	List<VisualOperation>	PreserveCurrentSelection(List<VisualOperation> vops)
	{
		if (vops != null)
		{
			var modified = vops.Where(v => v.Op != SceneBuilder.VisualOperationEnum.None).ToList();
			if (treeModel != null)
			{
				var selection = treeModel.GetCurrentSelection();
				modified.Add(SceneBuilder.VisualOperation.CreateNone(selection));
			}
			return modified;
		}
		return null;
	}

	/// <summary>
	/// Lazy pre-order walk from the root's children that yields every head, intermediate ones
	/// included.
	/// </summary>
	public static IEnumerable<EntityID> GetAllHeads()
	{ if(treeModel != null)
		{
			foreach(var queue in treeModel.GetChildren(EntityID.Empty))
			{
				foreach(var link in GetHeads(queue))
					yield return link;
			}
		}
	}

	/// <summary>
	/// Yields this head and then the heads below it. It stops at lowest heads and does not descend
	/// through entities that are not heads.
	/// </summary>
	public static IEnumerable<EntityID> GetHeads(EntityID entity)
	{ if(treeModel != null  &&  treeModel.IsHead(entity))
		{
			yield return entity;
			if(!treeModel.IsLowestHead(entity))
			{
				foreach(var child in treeModel.GetChildren(entity))
				{
					foreach(var link in GetHeads(child))
						yield return link;
				}
			}
		}
	}

	public static IEnumerable<EntityID> GetAllLowestHeads()
	{ if(treeModel != null)
		{
			foreach(var queue in treeModel.GetChildren(EntityID.Empty))
			{
				foreach(var link in GetLowestHeads(queue))
					yield return link;
			}
		}
	}

	/// <summary>
	/// Like GetHeads but yields only lowest heads; an entity that is not a head yields nothing.
	/// </summary>
	public static IEnumerable<EntityID> GetLowestHeads(EntityID entity)
	{ if(treeModel != null  &&  treeModel.IsHead(entity))
		{
			if(treeModel.IsLowestHead(entity))
				yield return entity;
			else
			{
				foreach(var child in treeModel.GetChildren(entity))
				{   foreach(var link in GetLowestHeads(child))
						yield return link;
				}
			}
		}
	}


	/// <summary>
	/// Returns null when every reached head is loaded; otherwise a Below-mode Hide operation over
	/// the unloaded heads.
	/// </summary>
	public	static	VisualOperation	GetVisualOperationToHideNotLoadedHeads()
	{
		var					toBeHiden		= new List<EntityID>();
		CollectUnloadedChilds(EntityID.Empty, toBeHiden);
		if(toBeHiden.Count > 0)
		{
			var mode 					= SmartSelectionCondition.ModeEnum.Below;
			var selectionCondition		= new SelectionCondition(SelectionCondition.OperationEnum.Add, toBeHiden);		
			var selection				= new SmartSelection(mode, new List<Condition>() { selectionCondition });				
			var data					= VisualOpData.CreateParametless(VisualOperationEnum.Hide);			
			return VisualOperation.SafeCreate(selection, data);
		}
		return null;
	}


	 /// <summary>
	 /// Reads SceneProps.Instance rather than treeModel. The root is detected by comparing hash
	 /// codes with EntityID.Empty. An unloaded head is added without visiting its subtree, and only
	 /// loaded higher heads are descended into.
	 /// </summary>
	 private static void CollectUnloadedChilds(EntityID entity, List<EntityID> list)
	{
		var treeModel =	SceneProps.Instance;
		if(entity.GetHashCode() == EntityID.Empty.GetHashCode())
		{	foreach(var child in treeModel.GetChildren(entity))
			{	CollectUnloadedChilds(child, list);	}}
		else if(treeModel.IsHead(entity))
		{   if(!treeModel.IsHeadLoaded(entity))
		    {   list.Add(entity);               }
		    else if(!treeModel.IsLowestHead(entity))
		    {   foreach(var child in treeModel.GetChildren(entity))
			    {   CollectUnloadedChilds(child, list);                 }
            }
		}
	}



	 public static void LoadLink(EntityID entity)
	{
		 var treeModel =	SceneProps.Instance;
		 if(treeModel == null)
		 {	UnityEngine.Debug.LogError("Can't get SceneProps");
			 return;
		 }

		 if(!treeModel.IsHead(entity))
		 {
			 UnityEngine.Debug.LogError("Try to load not head entity");
			 return;
		 }

		 // Starts from the current load state, so heads already loaded stay loaded alongside the
		 // new one.
		 treeModel.ClearSelectedHeads();
		 foreach(var lowest in GetAllLowestHeads())
			 treeModel.SetIsSelectedHead(lowest, treeModel.IsHeadLoaded(lowest));

		 if(treeModel.IsLowestHead(entity))
		 {
			 treeModel.SetIsSelectedHead(entity, true);
		 }
		 else
		 {
			 foreach(var lowest in GetLowestHeads(entity))
				 treeModel.SetIsSelectedHead(lowest, true);
		 }

		 foreach(var child in treeModel.GetChildren(EntityID.Empty))
         {   FinalizeHeadAndChildsSelection(child);                  
         }
		 Scene3DHelper.Reload3dScene(true);
	 }

	 /// <summary>
	 /// Turning the object off and on in one call runs its components through OnDisable and
	 /// OnEnable; the object ends active even if it was inactive before.
	 /// </summary>
	 public static void HackRefreshCanvasPixelPerfect(this GameObject gameObject)
	 {
		 gameObject.SetActive(false);
		 gameObject.SetActive(true);
	 }
	 public static void HackRefreshCanvasPixelPerfect(Canvas canvas)
	 {
		 HackRefreshCanvasPixelPerfect(canvas.gameObject);
	 }

	 public static async void ApplyLastUsedAppearance_InBlockingUI(bool preserveCurrentSelection)
	 {
		 var applySetResult = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation<TreeModelResult>("ApplyLastUsedAppearance", (cancel) => ApplyLastUsedAppearanceAsync(cancel, preserveCurrentSelection));
		 // A user cancel is an expected result and is not logged.
		 if (applySetResult != TreeModelResult.OK && applySetResult != TreeModelResult.UserCancel)
			 Debug.LogError($"Can't ApplyLastUsedAppearance. Error: {applySetResult}");
	 }

	 /// <summary>
	 /// When only mid has items, mid itself is returned rather than a copy. Otherwise a new list of
	 /// before, mid and after in that order is built, which is empty when all three are null.
	 /// </summary>
	 public static List<VisualOperation> CombineVisualOperationsIntoOneNotNullList(List<VisualOperation> before, List<VisualOperation> mid, List<VisualOperation> after)
	 {
		 if ((before == null || before.Count == 0) &&
		     mid            != null                &&
		     (after == null || after.Count == 0))
			 return mid;

		 List<VisualOperation> vops = new List<VisualOperation>();
		 if (before != null) vops.AddRange(before);
		 if (mid    != null) vops.AddRange(mid);
		 if (after  != null) vops.AddRange(after);
		 return vops;
	 }

	 /// <summary>
	 /// Visual operations placed before and after the appearance's own operations when an
	 /// appearance is applied.
	 /// </summary>
	 public class ExtraVOPs
	 {
		 public List<VisualOperation> before = null;
		 public List<VisualOperation> after = null;

		 public ExtraVOPs(List<VisualOperation> before, List<VisualOperation> after)
		 {
			 this.before = before;
			 this.after = after;
		 }
	 }

	 /// <summary>
	 /// Applies the last used appearance set and falls back to the home appearance when there is
	 /// none.
	 /// </summary>
	 public static async Task<TreeModelResult> ApplyLastUsedAppearanceAsync(CancellationToken cancelToken, bool preserveCurrentSelection, ExtraVOPs extras = null)
	 {
		 if (SceneBuilder.Instance == null) 
			 return TreeModelResult.OK;

		 var apCtrl =			AppearanceTemplatesController.Instance;
		 vim.AppearSet set =	apCtrl.GetLastUsedSet();
		 if (set != null)
			 return await apCtrl.ApplySet(set, cancelToken, preserveCurrentSelection, extras);

		 return await ApplyHomeAppearanceAsync(cancelToken, preserveCurrentSelection, extras);
	 }

	 /// <summary>
	 /// Order of fallbacks: the home appearance set, then the home viewpoint's stored visual
	 /// operations, then only the extra operations.
	 /// </summary>
	 public static async Task<TreeModelResult> ApplyHomeAppearanceAsync(CancellationToken cancelToken, bool preserveCurrentSelection, ExtraVOPs extras = null)
	 {
		 if(SceneBuilder.Instance == null) 
			 return TreeModelResult.OK;

		 var apCtrl =			AppearanceTemplatesController.Instance;
		 vim.AppearSet set =	apCtrl.GetHomeSet();
		 var home =				Scene.vimRoot?.ViewpointsManager.HomeViewPoint;

		 if (set != null)
			 return await apCtrl.ApplySet(set, cancelToken, preserveCurrentSelection, extras);
		 else if (home?.RawData5 != null)
		 {
			 var vops =			new List<VisualOperation>();
			 if(home.RawData5.visualOperations != null)
				 foreach(var vopCurr in home.RawData5.visualOperations)
					 vops.Add(new VisualOperation(vopCurr));
			 vops = CombineVisualOperationsIntoOneNotNullList(extras?.before, vops, extras?.after);
			 return await SetVisualOperationsAsync(cancelToken, vops, preserveCurrentSelection);
		 }
		 else
		 {
			 var vops2 = CombineVisualOperationsIntoOneNotNullList(extras?.before, null, extras?.after);
			 return await SetVisualOperationsAsync(cancelToken, vops2, preserveCurrentSelection);
		 }
	 }

	 /// <summary>
	 /// Only OK, UserCancel and UnexpectedError have a mapping; any other value is logged and
	 /// reported as InternalError.
	 /// </summary>
	 public static Result TreeModelResult2amazonLibResult(TreeModelResult treeResult)
	 {
		 switch(treeResult)
		 {
			 case TreeModelResult.OK: return Result.Ok;
			 case TreeModelResult.UserCancel: return Result.UserCancel;
			 case TreeModelResult.UnexpectedError: return Result.InternalError;
			 default:
				 Debug.LogError($"unexpected result: {treeResult}" );
				 return Result.InternalError;
		 }
	 }

	 public static List<vim.AppearSet> LoadSortedAppearSetsList()
	 {
		 List<vim.AppearSet> list;
		 vim.Marker.api.AppearSets.GetAllLoaded(out list);
		 if (list != null && list.Count > 0)
		 {
			 var orderMap = vim.Marker.api.AppearSets.GetOrderMap();
			 // Sorts ascending by stored order. Sets missing from the map get -1 and come first.
			 // Example: A=2, B=0, C missing gives C, B, A.
			 list.Sort((AppearSet a, AppearSet b) =>
			 {
				 int aOrder = (orderMap.ContainsKey(a.GUID) ? orderMap[a.GUID] : -1);
				 int bOrder = (orderMap.ContainsKey(b.GUID) ? orderMap[b.GUID] : -1);
				 return (aOrder - bOrder);
			 });
		 }
		 return list;
	 }

	 public static void AddCustomPropertyToSelectedEntities()
	 {
		 var treeModel =				SceneBuilder.Instance?.TreeModel;
		 if(treeModel != null)
		 {	var selectedEntities =		new List<EntityID>();
			 treeModel.GetAllSelected(selectedEntities);
			 // The properties panel is refreshed only when the dialog reports true; the entity
			 // list is cleared either way.
			 Action<bool> onFinished = (bool value) => { if (value) LSingleton<PropsHelper.PropertiesController>.Instance.RefreshCurrentPropertiesRequest_Handler(); selectedEntities.Clear(); };
			 // With nothing selected no dialog opens, and the callback never runs.
			 if(selectedEntities.Count != 0) SetUserPropertyDialogLogic.Instance?.CreateNewPropertyForEntities(selectedEntities, onFinished);
		 }
	 }

	 /// <summary>
	 /// Measures the string at the UI scale and converts it back to logical units. Example: scale 2
	 /// and a preferred width of 120 gives 60.
	 /// </summary>
	 public static float CalculateCaptionWidth(Text textObj, string str)
	 {
		 var settings =			textObj.GetGenerationSettings(new Vector2(0, 17));
		 settings.scaleFactor =	RetinaSupport.uiDPIScale;
		 var generator = 		textObj.cachedTextGenerator;
		 generator.Populate(str, settings);

		 return Mathf.Round(generator.GetPreferredWidth(str, settings) / RetinaSupport.uiDPIScale);
	 }

	 /// <summary>
	 /// Looks up by GUID first, then returns the first loaded set whose name matches exactly;
	 /// returns null when neither matches.
	 /// </summary>
	 public static vim.AppearSet FindAppearSetByGuidOrName(Guid guid, string name)
	 {  if (vim.Marker.api == null)    { Debug.LogError("Can't get API");          return null; }
	    if (vim.Marker.api.AppearSets == null) { Debug.LogError("Can't get AppearSets API");   return null; }
	    AppearSet appearSet = vim.Marker.api.AppearSets.GetLoaded(guid);
	    if (appearSet != null)                 return appearSet;
	    List<AppearSet> allLoadedSets;
	    vim.Marker.api.AppearSets.GetAllLoaded(out allLoadedSets);
	    return allLoadedSets.Find(s => { return s.Name == name; });
	 }
}
