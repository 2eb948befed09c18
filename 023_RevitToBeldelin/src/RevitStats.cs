/*
 * Export counters on top of CadStats: geometry time, resolved instances, elements skipped without
 * geometry, and cylindrical-surface figures.
 */
using vimexp.Scene;

namespace RevitToBeldelin
{
  internal class RevitStats : CadStats
  {
    public long TmProcessGeom { get; set; }
    public int ResolvedInstances { get; set; }
    public int SkippedNoGeometry { get; set; }
    public int CylindricalSurfaces { get; set; }
    public CylindricalStats CylindricalStats { get; } = new CylindricalStats();
  }
}
