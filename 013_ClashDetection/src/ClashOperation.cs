/*
 * Coordinates two mutually exclusive clash displays, one driven by the issue tracker and one by
 * clash detection automation. Each Apply call clears the other display first, records which kind
 * ran last and raises OnChanged after the awaited work, while Clear empties both. Queries and UI
 * handlers go to the issue display when it exists, else to the automation display, else return an
 * empty or neutral result. The opacity, isolation and section settings live in ClashSettings and
 * are updated here before the delegated handler runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using vim;
using static SceneBuilder;
using aux;
using G = GlobalObservers;
using static Evvirel.Clashes.ClashesAPI;
using Daltalia.Localization;
using static ralveto.Project.Props5;
using Box = Evvirel.Clashes.ClashesAPI.Box;

public class ClashOperation
{
	public static ClashOperation Instance => LSingleton<ClashOperation>.Instance;
	private IssueTrackerClashOperation issueClashOperation;
	private ClashDetectionClashOperation clashAutomationOperation;
	
	public event Action OnChanged;

	/// <summary>
	/// Set by each Apply call; ApplyLastClashes uses it to reapply the kind applied last when both
	/// kinds have a selected clash.
	/// </summary>
	bool lastOperationWasIssue;
	
	public bool Exists
	{
		get { return issueClashOperation.Exists || clashAutomationOperation.Exists; }
	}

	public bool ExistsClashAutomationOperation
	{
		get { return clashAutomationOperation.Exists; }
	}

	/// <summary>
	/// Returns the section box and current pair only when the issue display is the only one active;
	/// otherwise both parts are null.
	/// </summary>
	public (vim.Marker sectionBox, ClashPair? currentClashPair) GetIssueOperation()
	{
		if (issueClashOperation.Exists && !clashAutomationOperation.Exists)
			return issueClashOperation.GetParams();

		return (null, null);
	}

	public List<EntityID> GetCDAutomationOperation()
	{
		if (clashAutomationOperation.Exists && !issueClashOperation.Exists)
			return clashAutomationOperation.GetClashesIDs();

		return null;
	}

	public List<vim.Marker.Plane> GetSectionBox()
	{
		if (issueClashOperation.Exists)
			return issueClashOperation.GetSectionBox();

		if (clashAutomationOperation.Exists)
			return clashAutomationOperation.GetSectionBox();

		return null;
	}
	
	public ClashOperation()
	{
		issueClashOperation = new IssueTrackerClashOperation();
		clashAutomationOperation = new ClashDetectionClashOperation();
	}
	
	/// <summary>
	/// Clearing the automation display first keeps the two displays from being active together;
	/// OnChanged fires only after the apply completes, so listeners such as ClashExistsObserver
	/// read the new Exists state.
	/// </summary>
	public async Task<TreeModelResult> ApplyClashAllAsync(vim.Marker marker, List<ClashV50> clashes, bool redClashOpaque,
		TreeModelCancelToken cancelToken)
	{
		clashAutomationOperation.Clear();
		lastOperationWasIssue = true;
		
		var result = await issueClashOperation
			.ApplyClashAllAsync(marker, clashes, redClashOpaque, cancelToken);
		
		OnChanged?.Invoke();
		return result;
	}
	
	public async Task<TreeModelResult> ApplyClashOneAsync(vim.Marker marker, ClashSingleV50 clashData, bool redClashOpaque,
		TreeModelCancelToken cancelToken)
	{
		clashAutomationOperation.Clear();
		lastOperationWasIssue = true;
		
		var result = await issueClashOperation
			.ApplyClashOneAsync(marker, clashData, redClashOpaque, cancelToken);
		
		OnChanged?.Invoke();
		return result;
	}

	public async Task<TreeModelResult> ApplyNewClashes_IssueTracker(vim.Marker marker, int? clashIndex, List<ClashV70> clashColors,
		TreeModelCancelToken cancelToken)
	{
		clashAutomationOperation.Clear();
		lastOperationWasIssue = true;
		
		var result = await issueClashOperation
			.ApplyClashesNew(marker, clashIndex, clashColors, cancelToken);
		
		OnChanged?.Invoke();
		return result;
	}
	
	public async Task<TreeModelResult> ApplyClashesAndSaveBox(int clashes, List<ClashV70> clashColors,
		Box sectionBox,
		TreeModelCancelToken cancelToken)
	{
		issueClashOperation.Clear();
		lastOperationWasIssue = false;
		
		var result = await clashAutomationOperation
			.ApplyClashesAndSaveBox(clashes, clashColors, sectionBox, cancelToken);

		OnChanged?.Invoke();
		return result;
	}

	/// <summary>
	/// Null means no clash display is active, as distinct from a display with zero clashes.
	/// </summary>
	public int? ClashCount()
	{
		if (issueClashOperation.Exists)
			return issueClashOperation.ClashCount();

		if (clashAutomationOperation.Exists)
			return clashAutomationOperation.ClashCount();

		return null;
	}
	
	public async Task<TreeModelResult> SelectClashesAndExpandToSelectionAsync()
	{
		Statistics.AddStat(StatActionType.IsolateInFamilyTypeManager, null);

		if (issueClashOperation.Exists)
			return await issueClashOperation.SelectClashesAndExpandToSelectionAsync();

		if (clashAutomationOperation.Exists)
			return clashAutomationOperation.SelectClashesAndExpandToSelectionAsync();

		return TreeModelResult.OK;
	}
	
	public void Clear()
	{
		issueClashOperation.Clear();
		clashAutomationOperation.Clear();
		
		OnChanged?.Invoke();
	}
	
	/// <summary>
	/// The isolation mode is stored before delegating, and it is stored even when no display
	/// exists.
	/// </summary>
	public async Task<Result> HandleClashIsolationClick(ClashSettings.Visual visualTarget)
	{
		LSingleton<ClashSettings>.Instance.visualProp.Value = visualTarget;
		
		if (issueClashOperation.Exists)
			return await issueClashOperation.HandleClashIsolationClick();

		if (clashAutomationOperation.Exists)
			return await clashAutomationOperation.HandleClashIsolationClick();

		return Result.Ok;
	}
	
	public async Task<Result> HandleClashOpaqueToggleClick()
	{
		if (issueClashOperation.Exists)
		{
			// An issue clash without a second element (rclash is null) offers only two states, so
			// opacity flips between the two single-opaque options instead of cycling all four.
			if (issueClashOperation.currentClash.rclash == null)
				ToggleNextOptionOutOf2();
			else
				ToggleNextOptionOutOf4();

			return await issueClashOperation.HandleClashOpaqueToggleClick();
		}

		if (clashAutomationOperation.Exists)
		{
			ToggleNextOptionOutOf4();
			return await clashAutomationOperation.HandleClashOpaqueToggleClick();
		}

		return Result.Ok;
	}

	/// <summary>
	/// Cycles in enum order: A_TRANSPARENT_B_OPAQUE, A_OPAQUE_B_TRANSPARENT, A_OPAQUE_B_OPAQUE,
	/// A_TRANSPARENT_B_TRANSPARENT, then back; e.g. value 3 gives (3 + 1) % 4 = 0.
	/// </summary>
	private static void ToggleNextOptionOutOf4()
	{
		var opacityProp = LSingleton<ClashSettings>.Instance.redClashOpaqueProp;

		opacityProp.Value = EnumUtil.FromInt<ClashSettings.Opacity>((int)(opacityProp.Value + 1) % 4,
			ClashSettings.Opacity.A_TRANSPARENT_B_OPAQUE);
	}

	/// <summary>
	/// From any state with A opaque it goes to A_TRANSPARENT_B_OPAQUE, otherwise to
	/// A_OPAQUE_B_TRANSPARENT; e.g. A_OPAQUE_B_OPAQUE becomes A_TRANSPARENT_B_OPAQUE.
	/// </summary>
	private static void ToggleNextOptionOutOf2()
	{
		var opacityProp = LSingleton<ClashSettings>.Instance.redClashOpaqueProp;

		opacityProp.Value = ClashSettings.IsClashAOpaque
			? ClashSettings.Opacity.A_TRANSPARENT_B_OPAQUE
			: ClashSettings.Opacity.A_OPAQUE_B_TRANSPARENT;
	}
	
	/// <summary>
	/// The section flag is flipped before delegating, so the active display sees the new value;
	/// with no display the flag still changes.
	/// </summary>
	public void HandleClashSectionBoxClick()
	{
		var prop = LSingleton<ClashSettings>.Instance.useSectionProp;
		prop.Value = !prop.Value;

		if (issueClashOperation.Exists)
		{
			issueClashOperation.HandleClashSectionBoxClick();
			return;
		}

		if (clashAutomationOperation.Exists)
			clashAutomationOperation.HandleClashSectionBoxClick();
	}

	/// <summary>
	/// Reapplies the issue clash when it was applied last and is still selected; otherwise a
	/// selected automation clash wins, and a selected issue clash is the last fallback.
	/// </summary>
	public async Task ApplyLastClashes()
	{
		if	(lastOperationWasIssue && G.hasSelectedClashIssueObserver.Value)
			await issueClashOperation.ApplyCurrentIssueClash();
		else if (G.hasSelectedCDClashObserver.Value)
			await clashAutomationOperation.ApplyCurrentClashes();
		else if (G.hasSelectedClashIssueObserver.Value)
			await issueClashOperation.ApplyCurrentIssueClash();
	}
}
