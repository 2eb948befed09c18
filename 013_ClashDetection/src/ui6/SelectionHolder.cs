#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    public class SelectionHolder<T> where T : class, ISelectable
    {
        public T current { get; private set; }

        public bool Set(T next)
        {
            if (current == next)
            {
                return false;
            }

            if (current != null)
            {
                current.Select(false);
            }

            current = next;

            if (current != null)
            {
                current.Select(true);
            }

            return true;
        }
    }
}
