/*
 * Carries no data; Reflector hands one instance to every callback call.
 */
namespace Utilities.Reflection
{
  public class ReflectionArgs
  {
    public ReflectionArgs()
    {
    }
  }
}
