using System;
using System.Threading;

namespace Zennorio.Common
{
  /// <summary>
  /// Wraps a ManualResetEventSlim as a boolean gate: while true, waiters pass straight through;
  /// while false, they block. Dispose it once no thread waits any more.
  /// </summary>
  public class TrueWaitHandle : IDisposable
  {
    readonly ManualResetEventSlim waitHandle;

    TrueWaitHandle(bool isSignaledInitially)
    {
      waitHandle = new ManualResetEventSlim(isSignaledInitially);
    }

    public static TrueWaitHandle StartTrue() => new TrueWaitHandle(true);
    public static TrueWaitHandle StartFalse() => new TrueWaitHandle(false);
    
    /// <summary>
    /// All current and future calls to <see cref="WaitUntilTrue"/> will return until <see cref="SetFalse"/>
    /// is called.
    /// </summary>
    public void SetTrue() => waitHandle.Set();
    
    /// <summary>
    /// Sets the wait handle to false, thus causing all future calls to <see cref="WaitUntilTrue"/> to block
    /// until <see cref="SetTrue"/> is called.
    /// </summary>
    public void SetFalse() => waitHandle.Reset();


    /// <summary>
    /// Blocks the calling thread until <see cref="IsTrue"/> is true.
    /// </summary>
    public void WaitUntilTrue()
    {
      // Blocks with no timeout, so a gate that never turns true blocks the caller forever.
      waitHandle.Wait();
    }

    public void Dispose()
    {
      waitHandle.Dispose();
    }

    public bool IsTrue => waitHandle.IsSet;
  }
}
