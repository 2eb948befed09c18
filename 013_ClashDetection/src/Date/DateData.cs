/*
 * Date values for filters, flagged relative or not, that views and writers receive through
 * overloads for AbsoluteDateData and DerivativeDateData.
 */
using System;
using Date.Filter.Serialization;

namespace Date
{
	/// <summary>
	/// Date units: Days 0, Weeks 1, Months 2.
	/// </summary>
	public enum DateDataUnits
	{
		Days,
		Weeks,
		Months
	}
	
	public interface IDateData
	{
		bool          IsRelative               				{ get; }
		DateTime      Value                    				{ get; }

		/// <summary>
		/// Compares with another IDateData rather than relying on reference equality.
		/// </summary>
		bool          IsSame                   				( IDateData other );
		void          ShowIn                   				( IDateDataView picker );
		void          Write                    				( IDateDataWriter writer );
		/// <summary>
		/// Returns an IDateData one day after this one.
		/// </summary>
		IDateData     GetOneDayAfter           				( );
	}

	public interface IDateDataView
	{ 
		void          Refresh                 				( AbsoluteDateData data );
		void          Refresh                 				( DerivativeDateData data );
	}
}
