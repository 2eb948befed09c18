/*
 * Kinds of multi-operation; None is 0 and so is the default value.
 */
namespace cde.multioperations
{
    public enum MultiOperationType
    {
        None,
        Attach,
        Export,
        MAO,
        To2D
    }
}
