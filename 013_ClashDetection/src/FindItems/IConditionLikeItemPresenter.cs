/*
 * Condition-like list item that can be dragged, validated, closed and cloned; CreateCloneIn takes
 * a cloner and returns the copy.
 */
using System;
using input2;
using UnityEngine;

namespace FindItems
{
	public interface IConditionLikeItemPresenter: IItemPresenter, IConditionBuildSource, IInteractableConsumer, IToggleConsumer
	{
		event Action						OnCloseRequested;

		IGetEventedProperty<bool>			IsValidProp					{ get; }

		RectTransform						GetActiveDragableArea		( );
		IConditionLikeItemPresenter			CreateCloneIn				( IConditionLikeItemCloner cloner );
	}
}
