/*
 * Covers the DateTime extensions for aligning to a step, finding the start of a week and
 * formatting timestamps. It also covers the clock layer: TimeSource on the real clock, and
 * TestReferenceTime, which moves only when stepped and wakes sleepers whose target the steps
 * reach. Fixtures that install the test clock dispose it in teardown, and disposal hands
 * ReferenceTime back to the system clock. Steps.WaitFor is the shared way to wait for another
 * thread's state, and it fails the test after five seconds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NUnit.Framework;
using Utilities.Time;

namespace Utilities.Tests
{
  [TestFixture]
  public class TimeTests
  {
    [Test]
    public void IncrementTrimAndModuloAlignToMultiples()
    {
      var fiveMinutes = TimeSpan.FromMinutes(5);
      var at1007 = new DateTime(2026, 12, 15, 10, 7, 30);
      // 10:07:30 is 2 min 30 s past the 10:05 multiple of five minutes. So Modulo gives 150 s,
      // Trim drops that remainder, and Increment moves to 10:10.
      Assert.That(at1007.Modulo(fiveMinutes), Is.EqualTo(TimeSpan.FromSeconds(150)));
      Assert.That(at1007.Trim(fiveMinutes), Is.EqualTo(new DateTime(2026, 12, 15, 10, 5, 0)));
      Assert.That(at1007.Increment(fiveMinutes), Is.EqualTo(new DateTime(2026, 12, 15, 10, 10, 0)));
      // From an exact multiple, Increment still advances a full step instead of returning the same
      // time.
      Assert.That(new DateTime(2026, 12, 15, 10, 5, 0).Increment(fiveMinutes),
                  Is.EqualTo(new DateTime(2026, 12, 15, 10, 10, 0)));
    }

    [Test]
    public void StartOfWeekWrapsBackToThePreviousWeek()
    {
      // 2026-12-16 is a Wednesday and 2026-12-20 a Sunday.
      Assert.That(new DateTime(2026, 12, 16, 13, 0, 0).StartOfWeek(DayOfWeek.Monday),
                  Is.EqualTo(new DateTime(2026, 12, 14)));
      // From a Sunday, the Monday start lies six days back, not one day ahead, and the time of day
      // is dropped.
      Assert.That(new DateTime(2026, 12, 20, 13, 0, 0).StartOfWeek(DayOfWeek.Monday),
                  Is.EqualTo(new DateTime(2026, 12, 14)));
    }

    [Test]
    public void TimestampFormatsAndFileNames()
    {
      var utc = new DateTime(2026, 12, 15, 10, 7, 3, 45, DateTimeKind.Utc);
      // UTC kind gives a Z suffix, and milliseconds are written as three digits.
      Assert.That(utc.Timestamp(), Is.EqualTo("2026-12-15T10:07:03.045Z"));
      Assert.That(utc.Timestamp(TimestampFormat.Date), Is.EqualTo("2026-12-15"));
      Assert.That(utc.Timestamp(TimestampFormat.Time), Is.EqualTo("10:07:03.045"));
      // The colons in the time part become dots for use in file names.
      Assert.That(TimestampFormat.FormatForFileName(utc.Timestamp(TimestampFormat.DateTime)),
                  Is.EqualTo("2026-12-15T10.07.03.045"));
    }

    [Test]
    public void SourceSleepsOnTheRealClockUntilCancelled()
    {
      using (TimeSource source = Time.Time.Source)
      {
        Assert.That(source.UtcNow - DateTime.UtcNow, Is.LessThan(TimeSpan.FromSeconds(1)));
        Assert.That(source.Now.Kind, Is.EqualTo(DateTimeKind.Local));
        DateTime until = source.UtcNow.AddMilliseconds(1200);
        // SleepUntil returns true once the target instant is reached.
        Assert.That(source.SleepUntil(until), Is.True);
        Assert.That(source.UtcNow, Is.GreaterThanOrEqualTo(until));

        var watch = Stopwatch.StartNew();
        new Thread(() =>
                   {
                     Thread.Sleep(100);
                     source.Cancel();
                   }).Start();
        // Cancel from another thread ends the five-second sleep early, and Sleep returns false.
        Assert.That(source.Sleep(5000), Is.False);
        Assert.That(watch.ElapsedMilliseconds, Is.LessThan(4000));
      }
    }
  }

  [TestFixture]
  public class TestReferenceTimeTests
  {
    private TestReferenceTime _clock;

    [SetUp]
    public void InstallClock()
    {
      _clock = new TestReferenceTime();
      Time.Time.ReferenceTime = _clock;
    }

    [TearDown]
    public void DisposeClock()
    {
      _clock.Dispose();
    }

    [Test]
    public void SleepersWakeOnlyOnSteps()
    {
      var start = new DateTime(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc);
      // The time is set in local time, and UtcNow reads back the same instant in UTC.
      _clock.SetDateTime(start.ToLocalTime());
      TimeSource source = Time.Time.Source;
      Assert.That(source.UtcNow, Is.EqualTo(start));
      bool? slept = null;
      var sleeper = new Thread(() => slept = source.Sleep(1500));
      sleeper.Start();
      Steps.WaitFor(() => _clock.IsAnyoneSleeping);
      _clock.StepTime(1000);
      // After 1000 of the 1500 ms the sleeper is still waiting; the second step passes its target.
      Assert.That(_clock.IsAnyoneSleeping, Is.True);
      _clock.StepTime(1000);
      Assert.That(sleeper.Join(5000), Is.True);
      Assert.That(slept, Is.True);
      // The clock has moved by exactly the two steps, whatever real time has passed.
      Assert.That(source.UtcNow, Is.EqualTo(start.AddSeconds(2)));
      Assert.Throws<ArgumentOutOfRangeException>(() => _clock.StepTime(-1));
    }

    [Test]
    public void CancelledSleepReportsFalseOnTheNextStep()
    {
      TimeSource source = Time.Time.Source;
      bool? slept = null;
      var sleeper = new Thread(() => slept = source.Sleep(1000));
      sleeper.Start();
      Steps.WaitFor(() => _clock.IsAnyoneSleeping);
      // The sleeper clears the handle just after it is listed: cancel after that.
      Thread.Sleep(100);
      source.Cancel();
      // The sleep was cancelled before this step, so it returns false instead of true.
      _clock.StepTime(5000);
      Assert.That(sleeper.Join(5000), Is.True);
      Assert.That(slept, Is.False);
    }

    [Test]
    public void DisposedClockIsReplacedBySystemClock()
    {
      bool? slept = null;
      var sleeper = new Thread(() => slept = Time.Time.Source.Sleep(1000));
      sleeper.Start();
      Steps.WaitFor(() => _clock.IsAnyoneSleeping);
      // Disposing the clock wakes the pending sleeper with false and puts a SystemReferenceTime
      // back in place.
      _clock.Dispose();
      Assert.That(sleeper.Join(5000), Is.True);
      Assert.That(slept, Is.False);
      Assert.That(Time.Time.ReferenceTime, Is.InstanceOf<SystemReferenceTime>());
    }

    [Test]
    public void ClockCanBeSetAgainUnderNUnit()
    {
      Assert.That(Methods.IsRunningFromNUnit, Is.True);
      // Setup has already set ReferenceTime; setting it again under NUnit does not throw.
      Assert.DoesNotThrow(() => Time.Time.ReferenceTime = _clock);
    }
  }

  internal static class Steps
  {
    /// <summary>
    /// Polls every 5 ms and fails the test with "timed out" once five seconds have passed.
    /// </summary>
    public static void WaitFor(Func<bool> condition)
    {
      var watch = Stopwatch.StartNew();
      while (!condition())
      {
        Assert.That(watch.ElapsedMilliseconds, Is.LessThan(5000), "timed out");
        Thread.Sleep(5);
      }
    }
  }
}
