/*
 * Keeps spawned node views by node id: Spawn reuses or builds them, and after each refresh any
 * view not refreshed in this frame is released.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class ListController : CollectionController
{
	List<KeyValuePair<int, NodeView>> obsoleteNodes = new List<KeyValuePair<int, NodeView>>();

	Dictionary<int, NodeView> model2viewCache = new Dictionary<int, NodeView>();

	protected int _focusedElementIndex;

	/// <summary>
	/// Always -1, so the base refresh centres on _focusedElementIndex instead.
	/// </summary>
	protected override int IndexOfElementThatWillBePlacedInTopNextRefresh
	{
		get
		{
			return -1;
		}
	}

	protected override int IndexOfElementThatWillBePlacedInCenterNextRefresh
	{
		get
		{
			return _focusedElementIndex;
		}
	}

	protected override void ResetTopAndCenteredIndexes()
	{
		_focusedElementIndex = -1;
	}

	protected override void ReleaseNodes()
	{
		foreach (var nodeObGUIPair in model2viewCache)
		{
			nodeObGUIPair.Value.Release();
		}

		model2viewCache.Clear();
	}

	protected override void ReleaseObsoleteNodes()
	{
		// A view whose WasRenderedInFrame predates this frame was not refreshed and is released.
		// Matches are collected first because the dictionary cannot change while it is enumerated.
		foreach (var nodeToViewPair in model2viewCache)
		{
			if (nodeToViewPair.Value.WasRenderedInFrame < Time.renderedFrameCount)
			{
				obsoleteNodes.Add(nodeToViewPair);
			}
		}

		if (obsoleteNodes.Count != 0)
		{
			foreach (var nodeToViewPair in obsoleteNodes)
			{
				nodeToViewPair.Value.Release();
				model2viewCache.Remove(nodeToViewPair.Key);
			}

			obsoleteNodes.Clear();
		}
	}

	protected NodeView GetView(int nodeId)
	{
		if (model2viewCache.TryGetValue(nodeId, out NodeView nodeView))
		{
			return nodeView;
		}

		return null;
	}

	protected NodeView Spawn(int nodeId, int viewType)
	{
		NodeView nodeView = GetView(nodeId);
		if (nodeView != null)
		{
			return nodeView;
		}

		// A null build caches nothing and returns null.
		nodeView = nodeViewBuilder.Build(viewType);
		if (nodeView == null)
		{
			return null;
		}

		// worldPositionStays false keeps the view's local layout under the content holder.
		nodeView.transform.SetParent(ContentHolder, false);
		nodeView.Controller = this;
		Initialize(nodeView);

		model2viewCache.Add(nodeId, nodeView);

		return nodeView;
	}

	protected override void LateUpdateImpl()
	{
	}

	protected abstract void Initialize(NodeView view);
}
