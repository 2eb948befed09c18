using vimed;

namespace ExportToIFC.Models
{
    public enum IfcRepresentationType
    {
        Brep,
        SweptSolid,
    }

    /// <summary>
    /// The level node the following objects belong to, with its storey in the output.
    /// </summary>
    public class LevelObject<T>
    {
        public LevelObject(IObject hierarchyObject, T ifcLevel)
        {
            HierarchyObject = hierarchyObject;
            IfcLevel = ifcLevel;
        }

        public IObject HierarchyObject { get; }
        public T IfcLevel { get; }
    }

    /// <summary>
    /// A composite element: its node, its instance in the output and the aggregate its parts are added to.
    /// </summary>
    public class CompositeObject<TObj, THandle>
    {
        public CompositeObject(IObject baseObject, TObj handle, THandle composition)
        {
            BaseObject = baseObject;
            Handle = handle;
            Composition = composition;
        }

        public IObject BaseObject { get; }
        public TObj Handle { get; }
        public THandle Composition { get; }
    }
}
