/*
 * Real clock: it reads DateTime.UtcNow and sleeps through Delay, so setting the wait handle ends a
 * sleep early.
 */
using System;
using System.Threading;

namespace Utilities.Time
{
  public sealed class SystemReferenceTime : ReferenceTime
  {
    /// <summary>
    /// Internal, so instances are created only inside this library, as by Time.
    /// </summary>
    internal SystemReferenceTime() { }

    internal override DateTime UtcNow
    {
      get
      {
        return DateTime.UtcNow;
      }
    }

    internal override bool Sleep(int millisecondsTimeout,
                                 ManualResetEvent waitHandle)
    {
      return Delay.Sleep(millisecondsTimeout, waitHandle);
    }
  }
}
