/*
 * Runs actions at a start time and then periodically, giving each event its own background thread
 * that sleeps on its own TimeSource until the next due time. The scheduler keeps live events in a
 * list under one lock, hands out sequential ids, and passes period adjustments, resets and cancels
 * on to the event with that id. When an event's thread ends, from running out of repeats or from a
 * cancel, the event raises Expire, whose handler removes it from the list and disposes it.
 * Disposing the scheduler cancels every listed event and disposes its own time source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Utilities.Time
{
  public class EventScheduler : IDisposable
  {
    private readonly object _eventLock = new object();
    private readonly List<ScheduledEvent> _events = new List<ScheduledEvent>();
    /// <summary>
    /// Used for the default start time of the period-only Register; disposed with the scheduler.
    /// </summary>
    private readonly TimeSource _time = Time.Source;
    /// <summary>
    /// Next id to hand out; it is read and advanced only under _eventLock.
    /// </summary>
    private uint _eventId;

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~EventScheduler()
    {
      Dispose(false);
    }

    private void Dispose(bool disposing)
    {
      if (disposing)
      {
        lock (_eventLock)
        {
          // Each event disposes itself through Expire once its thread ends.
          foreach (ScheduledEvent e in _events)
          {
            e.Cancel();
          }
          _events.Clear();
        }
        _time.Dispose();
      }
    }

    public uint Register(Action action, DateTime dateTime)
    {
      // A one-shot event: count 1 with a zero period, which the event constructor accepts only
      // because count is 1.
      return Register(action, TimeSpan.Zero, dateTime, 1);
    }

    /// <summary>
    /// Starts now. Period must be positive unless count is 1. Count 0 repeats without limit.
    /// </summary>
    public uint Register(Action action,
                         TimeSpan period,
                         byte count = 0)
    {
      // Starts at the reference clock's UTC time, so under a test clock this is the test time.
      return Register(action, period, _time.UtcNow, count);
    }

    public uint Register(Action action,
                         TimeSpan period,
                         DateTime startTime,
                         byte count = 0)
    {
      ScheduledEvent item;
      uint id;
      lock (_eventLock)
      {
        // The id is taken and advanced under the lock, so concurrent registrations get distinct
        // ids.
        id = _eventId;
        _eventId++;
        item =
          new ScheduledEvent(id, action,
                             period, startTime,
                             count);
        // Runs on the event's thread once its loop ends, and takes _eventLock, so the removal
        // waits for any scheduler call in progress.
        item.Expire +=
          ((o, e) =>
           {
             lock (_eventLock)
             {
               _events.Remove((ScheduledEvent)o);
               ((ScheduledEvent)o).Dispose();
             }
           });
        _events.Add(item);
      }
      return id;
    }

    /// <summary>
    /// Unknown ids, including events already removed, are ignored; an adjustment that would make
    /// the step non-positive throws from the event.
    /// </summary>
    public void AdjustPeriod(uint id, TimeSpan adjustment)
    {
      lock (_eventLock)
      {
        ScheduledEvent item = _events.FirstOrDefault(e => e.Id == id);
        if (item != null)
        {
          item.AdjustPeriod(adjustment);
        }
      }
    }

    /// <summary>
    /// Clears the adjustment, so later steps use the registered period again; unknown ids are
    /// ignored.
    /// </summary>
    public void ResetPeriod(uint id)
    {
      lock (_eventLock)
      {
        ScheduledEvent item = _events.FirstOrDefault(e => e.Id == id);
        if (item != null)
        {
          item.ResetPeriod();
        }
      }
    }

    /// <summary>
    /// Returns false for an unknown or already removed id. A cancelled event stays listed until its
    /// thread ends and raises Expire.
    /// </summary>
    public bool UnRegister(uint id)
    {
      lock (_eventLock)
      {
        ScheduledEvent item = _events.FirstOrDefault(e => e.Id == id);
        if (item == null)
        {
          return false;
        }
        item.Cancel();
        return true;
      }
    }

    /// <summary>
    /// One scheduled action with its own background thread and TimeSource, so a Cancel wakes only
    /// this event's sleep; _syncLock keeps Cancel from changing the counter while the action runs.
    /// </summary>
    private sealed class ScheduledEvent : IDisposable
    {
      public const byte Infinite = 0;
      private readonly Action _action;
      private readonly byte _count;
      private readonly TimeSpan _period;
      private readonly object _syncLock = new object();
      private readonly TimeSource _time = Time.Source;
      public readonly uint Id;
      /// <summary>
      /// Added to _period at each step; set by AdjustPeriod and cleared by ResetPeriod.
      /// </summary>
      private TimeSpan _delay;
      private DateTime _eventTime;
      /// <summary>
      /// Runs left, which Cancel sets to 0.
      /// </summary>
      private byte _remaining;

      public ScheduledEvent(uint id,
                            Action action,
                            TimeSpan period,
                            DateTime startTime,
                            byte count = Infinite)
      {
        // Compared with UtcNow below, so a local start time is converted as SleepUntil does.
        startTime = startTime.ToUniversalTime();
        // A non-positive step with repeats is rejected, because the catch-up loop below could never
        // move _eventTime past now.
        if (period <= TimeSpan.Zero && count != 1)
        {
          throw new ArgumentOutOfRangeException("period",
                                                    "period must be greater " +
                                                    "than zero if count != 1.");
        }
        _action = action;
        _period = period;
        ResetPeriod();
        _eventTime = startTime;
        _count = count;
        // Infinite events hold 1 and never decrement it, so the loop keeps going; count 3 runs the
        // action three times.
        _remaining = _count == Infinite ? (byte)1 : _count;
        Id = id;
        Methods.CreateBackgroundThread(() =>
                   {
                     // SleepUntil returns false when Cancel or disposal sets or breaks the handle,
                     // which ends the loop.
                     while (_time.SleepUntil(_eventTime))
                     {
                       lock (_syncLock)
                       {
                         // A cancel that came between two sleeps is not seen by SleepUntil.
                         if (_remaining == 0)
                         {
                           break;
                         }
                         // The action runs under _syncLock, so a Cancel issued during it waits
                         // until it returns.
                         _action();
                         if (_count != Infinite)
                         {
                           _remaining--;
                         }
                         if (_remaining > 0)
                         {
                           DateTime now = _time.UtcNow;
                           // Skips every missed slot: with a 10 s step, an event due at 12:00:00
                           // whose action ends at 12:00:25 is next due at 12:00:30, not 12:00:10.
                           while (_eventTime.CompareTo(now) <= 0)
                           {
                             _eventTime =
                               _eventTime.Add(_period + _delay);
                           }
                         }
                         else
                         {
                           break;
                         }
                       }
                     }
                     RaiseExpireEvent();
                   }, ThreadPriority.Normal).Start();
      }

      /// <summary>
      /// The scheduler calls this from the Expire handler, after this event's loop has already
      /// ended.
      /// </summary>
      public void Dispose()
      {
        _time.Dispose();
      }

      public event EventHandler Expire;

      /// <summary>
      /// Setting the handle wakes a sleep in progress, and zeroing _remaining stops the loop at the
      /// next due time otherwise.
      /// </summary>
      public void Cancel()
      {
        lock (_syncLock)
        {
          _remaining = 0;
          _time.Cancel();
        }
      }

      /// <summary>
      /// This replaces any earlier adjustment rather than adding to it: a 10 s period with -3 s
      /// gives 7 s steps, while -10 s throws.
      /// </summary>
      public void AdjustPeriod(TimeSpan adjustment)
      {
        if (_period + adjustment <= TimeSpan.Zero)
        {
          throw new ArgumentOutOfRangeException("adjustment",
                                                    "adjustment " +
                                                    "can't make " +
                                                    "period less than " +
                                                    "or equal to zero.");
        }
        _delay = adjustment;
      }

      public void ResetPeriod()
      {
        _delay = TimeSpan.Zero;
      }

      private void RaiseExpireEvent()
      {
        if (Expire != null)
        {
          Expire(this, new EventArgs());
        }
      }
    }
  }
}
