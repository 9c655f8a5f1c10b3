/*
 * Abstract clock that the time utilities read and sleep on; subclasses supply UtcNow and a sleep
 * that a wait handle can cut short, and local time is derived from UTC.
 */
using System;
using System.Threading;

namespace Utilities.Time
{
  public abstract class ReferenceTime
  {
    internal abstract DateTime UtcNow { get; }

    internal DateTime Now
    {
      get
      {
        return UtcNow.ToLocalTime();
      }
    }

    internal bool Sleep(TimeSpan timeout, ManualResetEvent waitHandle)
    {
      return Sleep((int)timeout.TotalMilliseconds, waitHandle);
    }

    internal abstract bool Sleep(int millisecondsTimeout,
                                 ManualResetEvent waitHandle);
  }
}
