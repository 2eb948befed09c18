// New in the build: written from its callers (IComponent.ComponentType and its implementers).
namespace vim.Vimexp2
{
    /// <summary>
    /// Kind of an IComponent. The values are those of vimexp.ComponentType for the same kind.
    /// </summary>
    public enum ComponentType
    {
        Properties     = 0,
        Position       = 1,
        COMP_LIGHT     = 2,
        COMP_MATERIALS = 3,
    }
}
