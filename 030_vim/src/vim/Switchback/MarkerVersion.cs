namespace vim.Switchback
{
	/// <summary>
	/// Which ids a switchback request's marker carries (CommonArgs.Version). Old is the value used
	/// when the field is absent.
	/// </summary>
	public enum MarkerVersion
	{
		Old = 0,
		V1 = 1,
		LumiraId = 2,
		AuthoringToolId = 3,
	}
}
