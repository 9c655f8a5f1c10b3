/*
 * Exercises each library area once against the real clock and prints what comes back: a checksum,
 * a timestamp and its file-name form, the application details, a walk over a small control tree,
 * and a repeating event. The scheduler part registers a 300 ms event, lets it fire for about a
 * second, and disposes it. It then waits again, so the final count shows whether any tick arrived
 * after disposal.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Utilities.CRC;
using Utilities.Reflection;
using Utilities.Time;

namespace Example
{
  /// <summary>
  /// Calls the library as a user would and prints what it gets.
  /// </summary>
  internal static class Program
  {
    private static void Main()
    {
      Console.WriteLine("CRC-16/CCITT of \"123456789\": 0x{0:X4}",
                        Crc16Ccitt.ProcessBytes(Encoding.ASCII.GetBytes("123456789")));

      string timestamp = DateTime.Now.Timestamp();
      Console.WriteLine("Timestamp: {0}, for a file name: {1}",
                        timestamp, TimestampFormat.FormatForFileName(timestamp));

      Console.WriteLine("Application: {0} {1} in {2}",
                        ApplicationInfo.Name, ApplicationInfo.Version, ApplicationInfo.Directory);

      using (var form = new Form())
      {
        var panel = new Panel { Name = "panel" };
        panel.Controls.Add(new Button { Name = "button" });
        form.Controls.Add(panel);
        form.Controls.Add(new TextBox { Name = "textBox" });
        // Each control is visited before its children, so the panel prints before its button and
        // the text box comes last.
        Reflector.Reflect(form.Controls,
                          (c, e) => Console.WriteLine("Control: {0} ({1})", c.Name, c.GetType().Name),
                          new ReflectionArgs());
      }

      var ticks = 0;
      using (var scheduler = new EventScheduler())
      {
        // Interlocked is used because the callback runs on the scheduler's thread while Main later
        // reads the same counter.
        scheduler.Register(() => Console.WriteLine("Tick {0}", Interlocked.Increment(ref ticks)),
                           TimeSpan.FromMilliseconds(300));
        Thread.Sleep(1000);
      }
      Thread.Sleep(700);
      Console.WriteLine("Ticks after the scheduler was disposed: {0}", ticks);
    }
  }
}
