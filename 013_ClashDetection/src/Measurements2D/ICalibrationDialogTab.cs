/*
 * Calibration dialog tab with settable visibility, an evented nullable selection, a clear method,
 * and an activation request event.
 */
using System;
using input2;

namespace Measurements2D
{
	public interface ICalibrationDialogTab: IToggleConsumer
	{
		event Action									OnActivateTabRequested;

		bool											Visible						{ get; set; }
		IGetEventedProperty<CalibrationData?>			CurrentSelectionProp		{ get; }

		void											ClearSelection				( );
	}
}
