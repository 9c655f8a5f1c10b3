/*
 * DateTime format strings for timestamps, plus a helper that adapts one for file names.
 */
namespace Utilities.Time
{
  public static class TimestampFormat
  {
    public const string Time         = "HH:mm:ss.fff";
    public const string Date         = "yyyy-MM-dd";
    public const string DateTime     = "yyyy-MM-ddTHH:mm:ss.fff";
    public const string DateTimeZone = "yyyy-MM-ddTHH:mm:ss.fffK";

    public static string FormatForFileName(string timestamp)
    {
      // Colons become dots, so 12:34:56.789 becomes 12.34.56.789.
      return timestamp.Replace(':', '.');
    }
  }
}
