// New in the build: written from its callers (GenericBaseInfo hands itself to its controller as the
// data provider, or clears it; FieldController implements it).
namespace info {
	/// <summary>
	/// Controller of one info field: takes the field's data provider, or is cleared.
	/// </summary>
	public interface IClearableSetHandler<DATA> : ISetProvider<IDataProvider<DATA>>, IClearable {
	}
}
