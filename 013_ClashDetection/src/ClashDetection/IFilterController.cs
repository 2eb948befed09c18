/*
 * Filter controller contract: Activate takes header and dropdown holder RectTransforms, Deactivate
 * and Reset follow, and OnSelectionChanged reports selection edits.
 */
using System.Collections.Generic;
using input2;
using Evvirel.Clashes;
using UnityEngine;

namespace ClashDetection
{
	public interface IFilterController
	{
		event System.Action							OnSelectionChanged;

		bool										IsActive							{ get; }
		string										Title								{ get; }

		IInteractableConsumer						HotkeysConsumer						{ get; }

		/// <summary>
		/// Writes the blocking RectTransforms into the caller-supplied list; the method returns
		/// nothing.
		/// </summary>
		void										GetActiveGesturesBlockers			( List<RectTransform> list );

		void										Activate							( RectTransform headerHolder, RectTransform dropdownHolder );
		void										Reset								( );
		void										Deactivate							( );

		void										RefreshLocale						( );
	}
}
