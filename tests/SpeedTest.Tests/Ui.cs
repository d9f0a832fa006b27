using System.Reflection;
using Xunit;

// The forms share one UI thread and static state (the culture, the history folder).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpeedTest.Tests;

/// <summary>
/// One message loop on its own thread, as a program's, for the forms under test.
/// </summary>
internal static class Ui
{
    private static readonly Control Loop = Start();

    private static Control Start()
    {
        Control? control = null;
        using ManualResetEventSlim ready = new();
        Thread thread = new(() =>
        {
            control = new Control();
            control.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    public static T Run<T>(Func<T> func) => (T)Loop.Invoke(func);

    public static void Run(Action action) => Loop.Invoke(action);

    /// <summary>Polls the condition on the UI thread until it holds or the seconds pass.</summary>
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Run(condition))
        {
            if (DateTime.UtcNow > end)
                return false;
            Thread.Sleep(50);
        }

        return true;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
}
