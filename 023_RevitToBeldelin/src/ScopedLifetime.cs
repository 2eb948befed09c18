using System;

namespace RevitToBeldelin
{
  /// <summary>
  /// Applies initVal on construction and disposingVal on Dispose, so a using block restores the
  /// chosen state even when an exception leaves it.
  /// </summary>
  public class ScopedLifetime<T> : IDisposable where T : struct
  {
    private readonly T _disposingVal;
    private readonly Action<T> _action;

    public ScopedLifetime( Action<T> action, T initVal, T disposingVal )
    {

      _disposingVal = disposingVal;
      _action = action;
      // Set to initial state >> initialVal 
      action.Invoke(initVal);
    }

    public void Dispose()
    {
      // .. and set to final state >> disposingVal
      _action.Invoke(_disposingVal);
    }
  }
}
