/*
 * Per-caller handle on a reference clock that reads time and sleeps using its own reset event, so
 * Cancel stops only this source's sleep. SleepUntil waits in slices of up to a second, rechecking
 * the clock each time, and reports whether the target was reached.
 */
using System;
using System.Threading;

namespace Utilities.Time
{
  public sealed class TimeSource : IDisposable
  {
    private readonly ReferenceTime _referenceTime;

    private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

    internal TimeSource(ReferenceTime referenceTime)
    {
      _referenceTime = referenceTime;
    }

    public DateTime Now
    {
      get
      {
        return _referenceTime.Now;
      }
    }

    public DateTime UtcNow
    {
      get
      {
        return _referenceTime.UtcNow;
      }
    }

    public void Dispose()
    {
      Cancel();
      _resetEvent.Dispose();
    }

    public bool Sleep(int millisecondsTimeout)
    {
      return Sleep(TimeSpan.FromMilliseconds(millisecondsTimeout));
    }

    public bool Sleep(TimeSpan timeout)
    {
      try
      {
        // A wait handle already disposed, as after Dispose, gives false as if cancelled.
        return _referenceTime.Sleep(timeout, _resetEvent);
      }
      catch (ObjectDisposedException)
      {
        return false;
      }
    }

    public bool SleepUntil(DateTime dateTime)
    {
      if (dateTime.Kind != DateTimeKind.Utc)
      {
        dateTime = dateTime.ToUniversalTime();
      }
      TimeSpan t;
      int delay;
      do
      {
        t = dateTime - UtcNow;
        if (t.CompareTo(TimeSpan.Zero) <= 0)
        {
          return true;
        }
        // Slices are capped at 1000 ms, so a clock change is seen within a second; a target 2.5 s
        // ahead sleeps 1000, 1000, then 500.
        delay =
          t.TotalMilliseconds < 1000 ? (int)t.TotalMilliseconds : 1000;
      } while (Sleep(delay));
      // False means a sleep was cut short by Cancel or disposal before the target time.
      return false;
    }

    public void Cancel()
    {
      _resetEvent.Set();
    }
  }
}
