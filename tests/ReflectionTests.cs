/*
 * Checks the visiting order and argument passing of Reflector.Reflect on a small form. It also
 * checks the values ApplicationInfo gives in an AppDomain that has no entry assembly. Those values
 * are read inside the second domain by a static callback and returned through domain data, because
 * static state in that domain is separate from this one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NUnit.Framework;
using Utilities.CRC;
using Utilities.Reflection;

namespace Utilities.Tests
{
  [TestFixture]
  public class ReflectionTests
  {
    [Test]
    public void ReflectVisitsEachControlBeforeItsChildren()
    {
      using (var form = new Form())
      {
        var panel = new Panel { Name = "panel" };
        panel.Controls.Add(new Button { Name = "button" });
        form.Controls.Add(panel);
        form.Controls.Add(new Label { Name = "label" });
        var args = new ReflectionArgs();
        var visited = new List<string>();
        Reflector.Reflect(form.Controls,
                          (c, e) =>
                          {
                            // The same ReflectionArgs instance reaches every callback.
                            Assert.That(e, Is.SameAs(args));
                            visited.Add(c.Name);
                          },
                          args);
        // Each control comes before its children: the panel, its button, then the label.
        Assert.That(visited, Is.EqualTo(new[] { "panel", "button", "label" }));
      }
    }

    [Test]
    public void ApplicationInfoFallsBackToLibraryWithoutEntryAssembly()
    {
      // A new AppDomain has no entry assembly.
      AppDomain domain = AppDomain.CreateDomain("NoEntryAssembly", null,
                                                AppDomain.CurrentDomain.SetupInformation);
      try
      {
        domain.DoCallBack(ReadApplicationInfo);
        // With no entry assembly, the name and version come from the library assembly and the
        // directory is the current directory.
        Assert.That(domain.GetData("Name"), Is.EqualTo("Utilities"));
        Assert.That(domain.GetData("Version"),
                    Is.EqualTo(typeof(Crc16Ccitt).Assembly.GetName().Version.ToString()));
        Assert.That(domain.GetData("Directory"), Is.EqualTo(Environment.CurrentDirectory));
      }
      finally
      {
        // Unloading happens in finally, so the domain is released even when an assertion fails.
        AppDomain.Unload(domain);
      }
    }

    private static void ReadApplicationInfo()
    {
      // Runs inside the second domain; the test reads these entries with GetData after DoCallBack
      // returns.
      AppDomain.CurrentDomain.SetData("Name", ApplicationInfo.Name);
      AppDomain.CurrentDomain.SetData("Version", ApplicationInfo.Version);
      AppDomain.CurrentDomain.SetData("Directory", ApplicationInfo.Directory);
    }
  }
}
