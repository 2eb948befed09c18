/*
 * Runs TrueForAll and Exists over two lists as if they were joined, without copying them. Each
 * check stops early once listA settles the result, and Reset swaps in new lists.
 */
using System.Collections.Generic;

public class TwoListExtension<T>
{
	private List<T> listA;
	private List<T> listB;

	public TwoListExtension(List<T> listA, List<T> listB)
	{
		Reset(listA,listB);
	}

	public void Reset(List<T> listA, List<T> listB)
	{
		this.listA = listA;
		this.listB = listB;
	}

	public bool TrueForAll(System.Predicate<T> predicate)
	{
		return listA.TrueForAll(predicate) && listB.TrueForAll(predicate);
	}

	public bool Exists (System.Predicate<T> predicate)
	{
		return listA.Exists(predicate) || listB.Exists(predicate);
	}
}
