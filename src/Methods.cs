using System;
using System.Linq;
using System.Threading;

namespace Utilities
{
  public static class Methods
  {
    /// <summary>
    /// True when the NUnit framework is loaded, that is when the code runs under NUnit tests.
    /// </summary>
    public static bool IsRunningFromNUnit
    {
      get
      {
        return AppDomain.CurrentDomain.GetAssemblies().Any(
          a => a.GetName().Name.Equals("nunit.framework",
                                       StringComparison.OrdinalIgnoreCase));
      }
    }

    /// <summary>
    /// The thread is not started: the caller starts it.
    /// </summary>
    public static Thread CreateBackgroundThread(Action action,
                                                ThreadPriority priority)
    {
      return new Thread(new ThreadStart(action))
               {
                 IsBackground = true,
                 Priority = priority
               };
    }
  }
}
