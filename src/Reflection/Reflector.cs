/*
 * Walks a Windows Forms control tree depth-first, calling the callback on each control before
 * descending into its children, with one shared argument object.
 */
using System.Windows.Forms;

namespace Utilities.Reflection
{
  public delegate void Reflection(Control c, ReflectionArgs e);

  public static class Reflector
  {
    public static void Reflect(Control.ControlCollection controls,
                               Reflection r,
                               ReflectionArgs e)
    {
      foreach (Control c in controls)
      {
        r(c, e);
        if (c.Controls.Count > 0)
        {
          Reflect(c.Controls, r, e);
        }
      }
    }
  }
}
