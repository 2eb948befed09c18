/*
 * Returns the front markup matching a predicate; covariant in the reference type T.
 */
using System;

namespace markup
{
	public interface IGetFrontMarkup<out T> where T: class, IDrawbleMarkup {
		T GetFrontMarkupByCondition(Predicate<T> condition);
	}
}
