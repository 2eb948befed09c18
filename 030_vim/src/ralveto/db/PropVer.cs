// New in the build: written from its callers (ralveto.db.Utils in db/ModelDataBase.cs).
namespace ralveto.db
{
	/// <summary>
	/// Layout of the property tables of a model database: v2 keeps PropertyKeysValues, v3 keeps
	/// PropertyKeysValues3 and Properties.
	/// </summary>
	public enum PropVer
	{
		v2 = 2,
		v3 = 3,
	}
}
