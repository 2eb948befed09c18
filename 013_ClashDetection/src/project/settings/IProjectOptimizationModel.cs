/*
 * Declares editable project optimization settings: cloud compression, texture options and the
 * LastHopeOptimization switch, each with a group-active flag where one applies. It also provides
 * change tracking, Revert, and an asynchronous ApplyChanges.
 */
using System;
using ralveto;
using @async;


namespace project.settings
{
  public enum CloudCompresionTypeEnum
  {
    /// <summary>
    /// None is -1, which sits below the three real levels numbered 0 to 2.
    /// </summary>
    None     = -1,
    Low      = 0,
    Standart = 1,
    Maximum  = 2,
  }
}

namespace project.settings
{
  public enum LastHopeOptimizationEnum
  {
    None = -1,
    /// <summary>
    /// Off is 1 and On is 0, so compare against the named members rather than raw ints or values
    /// converted from bool.
    /// </summary>
    Off  = 1,
    On   = 0,
  }
  
  public interface IProjectOptimizationModel
  {
    CloudCompresionTypeEnum CloudCompresionType { get; set; }
    bool IsCloudCompresionGroupActive { get; }
    bool ShouldTexturesAreOptimizedForDesctop { get; set; }
    bool ShouldTexturesAreOptimizedForIPad { get; set; }
    bool ShouldTexturesArePurged { get; set; }
    bool IsTexturesGroupActive { get; }
    LastHopeOptimizationEnum LastHopeOptimization { get; set; }

    event          Action   OnModelWasChanged;
    bool           IsChanged { get; }
    vibAsyncProcess ApplyChanges();
    void            Revert();
  }
}
