using System;
using System.Windows.Forms;

namespace Speedtest
{
  static class Program
  {
    /// <summary>
    /// Der Haupteinstiegspunkt für die Anwendung.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // Visual styles and text rendering must be configured before the first window is created.
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new Speedtest());
    }
  }
}
