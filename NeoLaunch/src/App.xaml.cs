/*
 * Starts either the windowless helper, with --helper, or the launcher window built from the
 * running executable's path and its loaded configuration.
 */
using System.Windows;
using NeoLaunch.Core;
using NeoLaunch.Services;

namespace NeoLaunch;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Der Anstecken-Helfer läuft ohne Fenster, bis kein Stick mehr registriert ist.
        if (e.Args.Contains("--helper"))
        {
            HelperService.Run();
            // With no window shown, the application would otherwise not end on its own.
            Shutdown();
            return;
        }

        var ctx = new LauncherContext(Environment.ProcessPath!);
        if (e.Args.Contains("--updated"))
            UpdateService.RemoveOld(ctx);
        new MainWindow(ctx, LauncherConfig.Load(ctx.ConfigPath)).Show();
    }
}
