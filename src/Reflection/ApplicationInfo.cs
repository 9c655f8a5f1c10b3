/*
 * Exposes the application's directory, version and name, computed once from the entry assembly,
 * with fallbacks when there is none.
 */
using System;
using System.IO;
using System.Reflection;

namespace Utilities.Reflection
{
  public static class ApplicationInfo
  {
    /// <summary>
    /// These must stay above the public fields, because static initializers run in textual order
    /// and would otherwise still see null.
    /// </summary>
    private static readonly Assembly EntryAssembly =
      Assembly.GetEntryAssembly();

    private static readonly Assembly ExecutingAssembly =
      Assembly.GetExecutingAssembly();

    public static readonly string Directory =
      (EntryAssembly == null
         ? Environment.CurrentDirectory
         : Path.GetDirectoryName(EntryAssembly.Location));

    public static readonly string Version =
      GetAssembly().GetName().Version.ToString();

    public static readonly string Name =
      GetAssembly().GetName().Name;

    private static Assembly GetAssembly()
    {
      return EntryAssembly ?? ExecutingAssembly;
    }
  }
}
