/// <summary>
/// Boolean property holding predicateFunc applied to sourceProp's value, computed in the
/// constructor and recomputed on every sourceProp change.
/// </summary>
public class PredicateProp<T> : EventedPropertyGet<bool>
{
	IGetEventedProperty<T> sourceProp;
	System.Func<T, bool> predicateFunc;
	public PredicateProp(System.Func<T, bool> predicateFunc, IGetEventedProperty<T> sourceProp) : base(false)
	{
		this.predicateFunc = predicateFunc;
		this.sourceProp = sourceProp;
		RefreshValue();
		sourceProp.OnChanged += (v) => { RefreshValue(); };
	}

	void RefreshValue()
	{
		this.Value = predicateFunc(sourceProp.Value);
	}
}
