/*
 * DateTime helpers that round down to a whole number of spans counted in ticks from
 * DateTime.MinValue, step to the next such boundary, find a week's first day, and format
 * timestamps.
 */
using System;

namespace Utilities.Time
{
  public static class DateTimeExtensions
  {
    public static DateTime Increment(this DateTime dateTime,
                                     TimeSpan timeSpan)
    {
      // With a 15-minute span, 10:07 trims to 10:00 and returns 10:15; a time already on a
      // boundary still advances a full span.
      return Trim(dateTime, timeSpan) + timeSpan;
    }

    public static DateTime Trim(this DateTime dateTime, TimeSpan timeSpan)
    {
      return dateTime - Modulo(dateTime, timeSpan);
    }

    public static TimeSpan Modulo(this DateTime dateTime,
                                  TimeSpan timeSpan)
    {
      return new TimeSpan(dateTime.Ticks % timeSpan.Ticks);
    }

    public static DateTime StartOfWeek(this DateTime dateTime,
                                       DayOfWeek startOfWeek)
    {
      // A Wednesday with a Monday start gives 2; a Sunday gives -1, which wraps to 6, so six days
      // back.
      var diff = dateTime.DayOfWeek - startOfWeek;
      if (diff < 0)
      {
        diff += 7;
      }
      return dateTime.AddDays(-1 * diff).Date;
    }

    public static string Timestamp(this DateTime dateTime,
                                   string format = TimestampFormat.DateTimeZone)
    {
      return dateTime.ToString(format);
    }
  }
}
