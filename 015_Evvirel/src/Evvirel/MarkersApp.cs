namespace Evvirel
{
    /// <summary>
    /// Adds no behaviour of its own; everything is inherited from NavisToEvvirel.
    /// </summary>
    public class MarkersApp : NavisToEvvirel
    {
        public MarkersApp()
        {
        }
    }
}
