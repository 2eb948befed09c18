// New in the build: written from its callers. CalibrationMode hands every call it gets as a mode on to its
// current submode (default, pick from sheet, create viewport), so a submode is a mode.
namespace Measurements2D
{
    public partial class CalibrationMode
    {
        public interface ICalibrationSubmode : IMode
        {
        }
    }
}
