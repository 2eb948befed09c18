#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    public class ToggleHolder<T>  where T : class, ITogglable
    {
        public T current { get; private set; }

        public bool Set(T next)
        {
            if(current == next)
            {
                return false;
            }

            if(current != null)
            {
                current.Toggle(false);
            }

            current = next;

            if(current != null)
            {
                current.Toggle(true);
            }

            return true;
        }
    }
}
