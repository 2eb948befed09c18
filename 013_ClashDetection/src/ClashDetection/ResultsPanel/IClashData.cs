/*
 * Read and write view of one clash or clash group for the results panel: identity and number,
 * clashing, new and approval state, review status, linked marker, location captions and nearby
 * grids, bounding box and camera, plus setters for name, parent, review status, ignored and
 * filtered flags, and calls to recycle or unlink an issue.
 */
using System;

namespace ClashDetection.ResultsPanel
{
	public interface IClashData
	{
		Guid						GUID						{ get; }
		string						Name						{ get; }
		/// <summary>
		/// Parent group wrapper; SetParent replaces it with another ClashDetectionGroupDataWrapper.
		/// </summary>
		ClashDetectionGroupDataWrapper							Parent						{ get; }
		bool						IsFiltered					{ get; }
		eClashState					ClashingState				{ get; }
		int							ClashesCount				{ get; }

		bool						IsApproved					{ get; }
		string						ApprovedBy					{ get; }
		DateTime					ApprovedAt					{ get; }
		bool						IsNew						{ get; }
		int							IsNewCount					{ get; }
		bool						IsStillClashing				{ get; }
		long 						Number						{ get; }
		bool						IsAutoClosed				{ get; }
		bool						IsGroup						{ get; }

		/// <summary>
		/// GUID and object of the linked marker; LoadMarker takes a GUID, and MarkerState reports
		/// its eMarkerState.
		/// </summary>
		Guid						TargetMarkerGUID			{ get; }
		vim.Marker					TargetMarker				{ get; }
		eReviewStatus				ReviewStatus				{ get; }
		eMarkerState				MarkerState					{ get; }
		bool						IsManual					{ get; }
		DateTime					FoundAt						{ get; }

		System.Collections.Generic.List<ClashBase>				Children					{ get; }
		string						LevelCaption				{ get; }
		string						RoomCaption					{ get; }
		string						ZoneCaption					{ get; }
		string						AreaCaption					{ get; }
		string						SpaceCaption				{ get; }
		string						GridsCaption				{ get; }
		/// <summary>
		/// Grid pairs near the clash, listed alongside the GridsCaption text.
		/// </summary>
		System.Collections.Generic.List<vim.SGridPair>			GridsInProximity			{ get; }

		Evvirel.Clashes.ClashesAPI.Box							Box							{ get; }
		Evvirel.Clashes.ClashesAPI.Camera						Camera						{ get; }

		bool						IsSelected					{ get; }

		void						LoadMarker					( Guid guid );
		void						SetMarkerAsDeleted			( );
		void						SetName						( string value );
		void						SetParent					( ClashDetectionGroupDataWrapper parent );
		void						SetReviewStatus				( eReviewStatus value );
		void						SetIsIgnored				( bool value );
		void						SetIsFiltered				( bool value );
		void						Recycle						( );
		void						RemoveLinkedIssue			( );
	}
}
