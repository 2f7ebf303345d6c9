/*
 * Runs the application with FormMain as its main window.
 */
using System;
using System.Windows.Forms;

namespace IxmeLin
{
  static class Program
  {
    /// <summary>
    /// Windows Forms requires a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Application.Run(new FormMain());
    }
  }
}
