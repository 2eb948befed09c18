// New in the build: written from its callers (UnitTransform.positionings and the exporters).
namespace vim
{
    /// <summary>
    /// A named placement of a model (UnitTransform.positionings): Name is a PositioningType name or a
    /// custom name, Transform places the model.
    /// </summary>
    public class Positioning
    {
        public string Name { get; set; }
        public Transform_d Transform { get; set; }
    }
}
