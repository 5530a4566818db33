using Velopack;

namespace PoolSync.Windows;

/// <summary>The start: Velopack's install/update hooks, then one instance of the tray program.</summary>
public static class Program
{
    /// <summary>Signalled by a second start so the running instance shows its window.</summary>
    private const string ShowEventName = "PoolSyncLibrary.Show";

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's hooks must run before anything else; a start made for an install or update
        // hook can end the process here.
        VelopackApp.Build().Run();

        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out var first);
        // The named event doubles as the single-instance check. If it already exists, this start
        // only signals the running instance and exits.
        if (!first)
        {
            showEvent.Set();
            return 0;
        }

        // --background is how Windows starts it at sign-in (AutoStart): the tray only, no window.
        var app = new App(showEvent, args.Contains("--background"));
        // A tray program: closing its windows doesn't end it; ExitApp does.
        app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        return app.Run();
    }
}
