/*
 * One cell in a results column: a GameObject raising click, right-click and double-click events,
 * with setters for selection, width, minimum width, x position and active state.
 */
using System;
using SelInspector;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public interface IColumnElement
	{
		GameObject					GameObj						{ get; }

		event Action				OnClicked					;
		event Action				OnRightClicked				;
		event Action				OnDoubleClicked				;

		void						SetIsSelected				( bool value );
		void						SetWidth					( float value );
		void						SetMinWidth					( int value );
		void						SetPosition					( float x );
		void						SetIsActive					( bool value );

		/// <summary>
		/// Position comes back as an int although SetPosition takes a float.
		/// </summary>
		int							GetPosition					( );
		void						Release						( );
		ButtonStateController		GetButtonStateController	( );
	}
}
