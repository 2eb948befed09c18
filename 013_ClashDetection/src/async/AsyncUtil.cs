/*
 * Lets code await a SynchronizationContext in order to continue on it, and holds a settable UI
 * context for that use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace async {
public static class AsyncUtil {
  public static SynchronizationContext SynchronizationContextUI {
    get;
    set;
  }

  public static SynchronizationContextAwaiter GetAwaiter(this SynchronizationContext context) {
    return new SynchronizationContextAwaiter(context);
  }

  public struct SynchronizationContextAwaiter : INotifyCompletion {
    private readonly SynchronizationContext _context;
    
    public SynchronizationContextAwaiter(SynchronizationContext context) { 
      _context = context;
    }

    public bool IsCompleted {
      // The await finishes at once when already on the target context; otherwise OnCompleted posts
      // the continuation to that context.
      get { return _context == SynchronizationContext.Current; }
    }

    public void OnCompleted(Action continuation) {
      _context.Post(_postCallback, continuation);
    }

    /// <summary>
    /// One static delegate unpacks the posted Action, so no new callback is allocated per await.
    /// </summary>
    private static readonly SendOrPostCallback _postCallback = (state) => ((Action) state).Invoke();

    public void GetResult() { }
  }
}
}
