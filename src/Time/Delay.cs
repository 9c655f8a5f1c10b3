/*
 * Sleeps on a wait handle so another thread can cut the wait short by setting it; the result is
 * true only when the full timeout passed.
 */
using System;
using System.Threading;

namespace Utilities.Time
{
  internal static class Delay
  {
    public static bool Sleep(int millisecondsTimeout,
                             ManualResetEvent waitHandle)
    {
      // A zero timeout just yields and reports a full sleep, so the handle is neither checked nor
      // needed.
      if (millisecondsTimeout == 0)
      {
        Thread.Yield();
        return true;
      }
      if (waitHandle == null)
      {
        throw new ArgumentNullException("waitHandle");
      }
      try
      {
        // Cleared first, so a Set made before this call does not end this wait.
        waitHandle.Reset();
        return !waitHandle.WaitOne(millisecondsTimeout);
      }
      catch (ObjectDisposedException)
      {
        // A disposed handle counts as cancelled.
        return false;
      }
    }

    public static bool Sleep(TimeSpan timeout, ManualResetEvent waitHandle)
    {
      if (timeout.TotalMilliseconds > int.MaxValue)
      {
        throw new ArgumentOutOfRangeException("timeout",
                                              string.Format("timeout must be " +
                                                            "in range [{0} " +
                                                            "(infinite), {1}]",
                                                            Timeout.Infinite, int.MaxValue));
      }
      return Sleep((int)timeout.TotalMilliseconds, waitHandle);
    }
  }
}
