/*
 * Drives EventScheduler against a TestReferenceTime, which moves only when a test steps it, so
 * each test decides exactly when occurrences fall due. Setup installs the test clock before the
 * scheduler is created, and teardown disposes the scheduler before the clock. Before each further
 * step, the tests wait until the scheduler is asleep again with the expected run count, so a step
 * can't overtake the reaction to the previous one.
 */
using System;
using System.Threading;
using NUnit.Framework;
using Utilities.Time;

namespace Utilities.Tests
{
  [TestFixture]
  public class EventSchedulerTests
  {
    private TestReferenceTime _clock;
    private EventScheduler _scheduler;
    private int _runs;
    private bool _background;

    [SetUp]
    public void InstallClock()
    {
      _clock = new TestReferenceTime();
      Time.Time.ReferenceTime = _clock;
      _scheduler = new EventScheduler();
      _runs = 0;
    }

    [TearDown]
    public void DisposeClock()
    {
      _scheduler.Dispose();
      _clock.Dispose();
    }

    private void Run()
    {
      // Runs on the scheduler's thread. It records whether that thread is a background thread and
      // counts atomically, because the test thread reads the count.
      _background = Thread.CurrentThread.IsBackground;
      Interlocked.Increment(ref _runs);
    }

    /// <summary>
    /// Steps the clock, then waits until the event sleeps again and has run runs times.
    /// </summary>
    private void Step(int milliseconds, int runs)
    {
      _clock.StepTime(milliseconds);
      Steps.WaitFor(() => _clock.IsAnyoneSleeping && _runs == runs);
    }

    [Test]
    public void PeriodicEventRunsCountTimesSkippingMissedOccurrences()
    {
      uint id = _scheduler.Register(Run, TimeSpan.FromSeconds(1), 3);
      Steps.WaitFor(() => _clock.IsAnyoneSleeping && _runs == 1);
      // Stepping 2.5 s passes two due occurrences, at 1 s and 2 s, yet gives only one run: missed
      // occurrences are skipped.
      Step(2500, 2);
      _clock.StepTime(500);
      Steps.WaitFor(() => _runs == 3);
      // After the third run the event is gone, so UnRegister returns false. The check is polled
      // because that run finishes on another thread.
      Steps.WaitFor(() => !_scheduler.UnRegister(id));
      _clock.StepTime(5000);
      // The pause gives any unexpected fourth run time to happen before the count is checked.
      Thread.Sleep(100);
      Assert.That(_runs, Is.EqualTo(3));
      Assert.That(_background, Is.True);
    }

    [Test]
    public void OneShotAndStartTimeWaitForTheirTime()
    {
      var start = new DateTime(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc);
      _clock.SetDateTime(start);
      // A one-shot event two seconds after the clock's start, given in local time.
      _scheduler.Register(Run, start.AddSeconds(2).ToLocalTime());
      Steps.WaitFor(() => _clock.IsAnyoneSleeping);
      Step(1000, 0);
      _clock.StepTime(1000);
      Steps.WaitFor(() => _runs == 1);
      // The first occurrence is at start plus 7 s, then every 3 s, two runs in all. With the clock
      // at plus 2 s, runs land at plus 7 s and plus 10 s, not at plus 5 s.
      _scheduler.Register(Run, TimeSpan.FromSeconds(3), start.AddSeconds(7).ToLocalTime(), 2);
      Steps.WaitFor(() => _clock.IsAnyoneSleeping);
      Step(3000, 1);
      Step(2000, 2);
      _clock.StepTime(3000);
      Steps.WaitFor(() => _runs == 3);
      _clock.StepTime(10000);
      Thread.Sleep(100);
      Assert.That(_runs, Is.EqualTo(3));
    }

    [Test]
    public void AdjustPeriodAppliesToLaterOccurrencesUntilReset()
    {
      uint id = _scheduler.Register(Run, TimeSpan.FromSeconds(10));
      Steps.WaitFor(() => _clock.IsAnyoneSleeping && _runs == 1);
      // This shortens 10 s to 7 s; a change of -10 s would leave no period and throws.
      _scheduler.AdjustPeriod(id, TimeSpan.FromSeconds(-3));
      Assert.Throws<ArgumentOutOfRangeException>(
        () => _scheduler.AdjustPeriod(id, TimeSpan.FromSeconds(-10)));
      // Runs fall at 0, 10, 17 and 27 s. The run at 17 s still uses the adjusted period, and the
      // reset takes effect from the interval after it.
      Step(10000, 2);
      _scheduler.ResetPeriod(id);
      Step(7000, 3);
      Step(7000, 3);
      Step(3000, 4);
    }

    [Test]
    public void UnRegisterStopsAPendingEvent()
    {
      uint id = _scheduler.Register(Run, TimeSpan.FromSeconds(1));
      Steps.WaitFor(() => _clock.IsAnyoneSleeping && _runs == 1);
      Assert.That(_scheduler.UnRegister(id), Is.True);
      _clock.StepTime(1000);
      // The id is polled until it is no longer known; the run count stays at the single run from
      // registration.
      Steps.WaitFor(() => !_scheduler.UnRegister(id));
      Assert.That(_runs, Is.EqualTo(1));
      Assert.That(_scheduler.UnRegister(id + 1), Is.False);
    }

    [Test]
    public void DisposeStopsARepeatingEvent()
    {
      // A separate scheduler, so disposing it here leaves the one that teardown disposes
      // untouched.
      var scheduler = new EventScheduler();
      scheduler.Register(Run, TimeSpan.FromMilliseconds(300));
      Steps.WaitFor(() => _clock.IsAnyoneSleeping && _runs == 1);
      scheduler.Dispose();
      _clock.StepTime(1000);
      Thread.Sleep(200);
      Assert.That(_runs, Is.EqualTo(1));
    }

    [Test]
    public void RepeatsWithoutPeriodAreRefused()
    {
      // A repeat count with a zero period is refused, both with and without a start time.
      Assert.Throws<ArgumentOutOfRangeException>(
        () => _scheduler.Register(Run, TimeSpan.Zero, 2));
      Assert.Throws<ArgumentOutOfRangeException>(
        () => _scheduler.Register(Run, TimeSpan.Zero, _clock.UtcNow.AddSeconds(1), 2));
    }
  }
}
