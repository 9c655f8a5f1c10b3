/*
 * Holds shared enums for byte order and file dialog mode.
 */
namespace Utilities
{
  public static class Constants
  {
    public enum Endian
    {
      Big,
      Little,
    }

    public enum FileDialogMode
    {
      Open,
      Save
    }

  }
}
