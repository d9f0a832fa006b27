using SpeedTest.Forms;
using SpeedTest.Services;

namespace SpeedTest;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        DatabaseService database = new();
        // MainForm loads history in its constructor, so the tables must exist first.
        database.Initialize();
        Application.Run(new MainForm(database));
    }
}
