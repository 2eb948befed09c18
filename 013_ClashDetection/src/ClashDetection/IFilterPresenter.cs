/*
 * Filter presenter contract that consumes input and toggles; it activates into header and dropdown
 * holders, deactivates, relocalizes, exposes gesture blockers and raises OnDeactivateRequested.
 */
using System.Collections.Generic;
using UnityEngine;
using input2;

namespace ClashDetection
{
	public interface IFilterPresenter: IInteractableConsumer, IToggleConsumer
	{
		event System.Action			OnDeactivateRequested;

		string						Title						{ get; }

		void						GetActiveGesturesBlockers	( List<RectTransform> list );
		void						RefreshLocale				( );

		void						Activate					( 	RectTransform 	headerHolder,
																RectTransform 	dropdownHolder
															);
		void						Deactivate					( );
	}
}
