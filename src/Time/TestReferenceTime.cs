/*
 * Each Sleep call registers a Sleeper and blocks on it until StepTime or Dispose releases it.
 * StepTime first moves the clock, then lets each sleeper count the step down and check its cancel
 * handle, and drops the woken ones from the list. After Dispose, Time swaps the real clock back
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Utilities.Time
{
  /// <summary>
  /// Manual clock for tests. Time moves only via SetDateTime or StepTime, and sleepers wake only on
  /// a step, or as cancelled on Dispose.
  /// </summary>
  public sealed class TestReferenceTime : ReferenceTime, IDisposable
  {
    /// <summary>
    /// The clock value and the sleeper list have separate locks; StepTime takes them one after the
    /// other, never nested.
    /// </summary>
    private readonly object _dateLock = new object();
    private readonly object _sleeperLock = new object();
    private readonly List<Sleeper> _sleepers = new List<Sleeper>();
    private DateTime _utcNow;
    /// <summary>
    /// Read by Time.ReferenceTime, which replaces a disposed test clock with the system clock.
    /// </summary>
    internal bool Disposed;

    internal TestReferenceTime()
    {
      // Starts at the real current UTC time.
      SetDateTime(DateTime.UtcNow);
    }

    internal override DateTime UtcNow
    {
      get
      {
        lock (_dateLock)
        {
          return _utcNow;
        }
      }
    }

    public bool IsAnyoneSleeping
    {
      get
      {
        lock (_sleeperLock)
        {
          return _sleepers.Any();
        }
      }
    }

    public void Dispose()
    {
      lock (_sleeperLock)
      {
        // Each sleeper wakes as cancelled and is disposed by its own thread, in Sleep.
        foreach (var sleeper in _sleepers)
        {
          sleeper.Cancel();
        }
        _sleepers.Clear();
      }
      Disposed = true;
    }

    public void SetDateTime(DateTime dateTime)
    {
      // Stored as UTC so UtcNow and the derived Now agree; no sleeper is woken by this, so a
      // SleepUntil caller only sees the new time after its next step.
      if (dateTime.Kind != DateTimeKind.Utc)
      {
        dateTime = dateTime.ToUniversalTime();
      }
      lock (_dateLock)
      {
        _utcNow = dateTime;
      }
    }

    /// <summary>
    /// A step of 0 moves no time but still makes every sleeper check its cancel handle and expires
    /// any zero-length sleep.
    /// </summary>
    public void StepTime(int millisecondIncrement = 0)
    {
      if (millisecondIncrement < 0)
      {
        throw new ArgumentOutOfRangeException("millisecondIncrement",
                                              "millisecondsIncrement " +
                                              "must be >= 0");
      }
      lock (_dateLock)
      {
        _utcNow = _utcNow.Add(TimeSpan.FromMilliseconds(millisecondIncrement));
      }
      lock (_sleeperLock)
      {
        // A sleeper with 250 ms left keeps 150 after a 100 ms step; a further 200 ms step expires
        // it and wakes it.
        foreach (Sleeper sleeper in _sleepers)
        {
          sleeper.Peek(millisecondIncrement);
        }
        // Woken sleepers are dropped here, and each is disposed by its own thread once its Sleep
        // returns.
        _sleepers.RemoveAll(
          s => s.State != Sleeper.SleepState.Sleeping);
      }
    }

    /// <summary>
    /// Blocks until StepTime covers the timeout or sees the handle set, or until Dispose. A zero
    /// timeout still waits for the next step.
    /// </summary>
    internal override bool Sleep(int millisecondsTimeout,
                                 ManualResetEvent waitHandle)
    {
      // The sleeper is listed before the wait begins, and Peek's Set on the AutoResetEvent stays
      // signalled until sleeper.Sleep takes it, so a step that comes before the wait is not lost.
      var sleeper = new Sleeper(millisecondsTimeout, waitHandle);
      lock (_sleeperLock)
      {
        _sleepers.Add(sleeper);
      }
      // Clears an earlier cancel, so only one made while this sleep is pending ends it.
      waitHandle.Reset();
      sleeper.Sleep();
      // True only on expiry; a cancel, through the handle or through Dispose, gives false.
      bool result = sleeper.State == Sleeper.SleepState.Expired;
      sleeper.Dispose();
      return result;
    }

    #region Nested type: Sleeper

    /// <summary>
    /// One pending sleep: it counts its remaining milliseconds down as steps arrive and releases
    /// the blocked thread through an AutoResetEvent.
    /// </summary>
    private class Sleeper : IDisposable
    {
      public enum SleepState
      {
        Sleeping,
        Expired,
        Canceled
      }

      private readonly AutoResetEvent _resetEvent =
        new AutoResetEvent(false);

      private readonly ManualResetEvent _waitHandle;
      private int _remaining;

      public Sleeper(int duration, ManualResetEvent waitHandle)
      {
        _remaining = duration;
        State = SleepState.Sleeping;
        _waitHandle = waitHandle;
      }

      public SleepState State { get; private set; }

      public void Dispose()
      {
        _resetEvent.Dispose();
      }

      public void Sleep()
      {
        // Waits without limit; only Peek reaching zero or Cancel releases it.
        _resetEvent.WaitOne(Timeout.Infinite);
      }

      public void Cancel()
      {
        State = SleepState.Canceled;
        _resetEvent.Set();
      }

      /// <summary>
      /// A set cancel handle wins over expiry, even when the step would also cover the time left.
      /// </summary>
      public void Peek(int millisecondIncrement)
      {
        bool canceled;
        try
        {
          canceled = _waitHandle.WaitOne(0);
        }
        catch (ObjectDisposedException)
        {
          // A disposed handle is read as not set, so the sleep keeps counting down.
          canceled = false;
        }
        if (canceled)
        {
          _remaining = 0;
          State = SleepState.Canceled;
        }
        else if (_remaining <= millisecondIncrement)
        {
          _remaining = 0;
          State = SleepState.Expired;
        }
        else
        {
          _remaining -= millisecondIncrement;
        }
        // The cancel branch and the expiry branch both zero _remaining, so this one check wakes
        // the thread in either case.
        if (_remaining == 0)
        {
          _resetEvent.Set();
        }
      }
    }

    #endregion
  }
}
