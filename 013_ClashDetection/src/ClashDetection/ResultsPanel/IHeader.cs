/*
 * Column header with enabled flag, widths and main marker; hit tests map a pointer position to
 * body or border and to a drop side.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public interface IHeader
	{
		bool						IsEnabled					{ get; set; }
		int							MinWidth					{ get; }
		float						Width						{ get; }
		bool						IsMain						{ get; }

		void						SetPosition					( float x );
		void						SetWidth					( float value );

		eHeaderGestureConsumer		GetHoverHandler				( Vector2 mousePos );
		eHeaderDropSide				GetDropSide					( Vector2 pos );
	}
}
