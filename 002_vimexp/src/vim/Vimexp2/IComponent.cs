/*
 * Read-only contract for a scene component: its id, owning object, kind and parent.
 */
namespace vim.Vimexp2
{
    public interface IComponent
    {
        vimexp.Guid Id { get; }

        SceneObject m_Object { get; }

        ComponentType ComponentType { get; }

        IComponent Parent { get; }
    }
}
