/*
 * Plain holder for a numeric multiplier and a boolean flag used by BCF handling.
 */
namespace Evvirel
{
    public class BcfSettings
    {
        public double BcfSectionBoxSizeMultiplicator { get; set; }

        public bool UseCameraPositionFromBcfEnabled { get; set; }
    }
}
