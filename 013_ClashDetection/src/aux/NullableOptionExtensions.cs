// New in the build: written from its caller (SceneScreenLogic: position.Filter(p => p.changed).Some(x => x.data).None()).
using System;

namespace aux
{
    /// <summary>
    /// A nullable value read as an option: Filter keeps it when the predicate holds, Some maps a
    /// present value and None ends the chain, giving null when there was no value.
    /// </summary>
    public static class NullableOptionExtensions
    {
        public static T? Filter<T>(this T? value, Func<T, bool> predicate) where T : struct
        {
            return value.HasValue && predicate(value.Value) ? value : null;
        }

        public static Mapped<R> Some<T, R>(this T? value, Func<T, R> some) where T : struct where R : struct
        {
            return value.HasValue ? new Mapped<R>(some(value.Value)) : default(Mapped<R>);
        }

        public struct Mapped<R> where R : struct
        {
            private readonly R? value;

            public Mapped(R value)
            {
                this.value = value;
            }

            public R? None()
            {
                return value;
            }
        }
    }
}
