// New in the build: written from its callers (Evvirel.Clashes clash-test messages in 030; members used by 013 ClashesAPI).
namespace Evvirel.Clashes
{
	/// <summary>
	/// Status of one clash. Clashing is the value a clash without a stored status gets.
	/// </summary>
	public enum ClashStatus
	{
		Clashing = 0,
		New,
		Resolved,
		Approved,
	}

	/// <summary>
	/// Review state of a clash group (ClashGroup.Status; 009 ExcelExporter).
	/// </summary>
	public enum ClashReviewStatus
	{
		NOT_REVIEWED = 0,
		REVIEWED,
		APPROVED,
		AutoApproved, // approved by the clash automation (the viewer counts it as reviewed)
		APPROVED_NEW, // approved while new (the viewer's older issue sync makes no issue of it)
	}

	/// <summary>
	/// State of a clash export exchange.
	/// </summary>
	public enum ExportProtocolStatus
	{
		Initialized = 0,
		Ok,
		AppendedData,
		Error,
	}
}
