/*
 * Shows the launcher window. Its title comes from the configuration, and a single button opens the
 * settings dialog. Accepted settings are saved and applied at once. An update check runs after
 * loading when enabled, or on request from the dialog; both use one path that may open an update
 * dialog. A static helper formats byte counts.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NeoLaunch.Core;
using NeoLaunch.Dialogs;
using NeoLaunch.Services;

namespace NeoLaunch;

/// <summary>Hauptfenster: Titel des Sticks, Einstellungen und die Update-Prüfung.</summary>
public sealed class MainWindow : Window
{
    private readonly LauncherContext _ctx;
    private readonly LauncherConfig _config;

    public MainWindow(LauncherContext ctx, LauncherConfig config)
    {
        _ctx = ctx;
        _config = config;
        Title = config.Title;
        Width = 480;
        Height = 320;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var settings = new Button
        {
            Content = "Einstellungen",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        settings.Click += async (_, _) => await OpenSettingsAsync();
        Content = settings;

        Loaded += async (_, _) =>
        {
            if (_config.CheckForUpdates) await CheckForUpdateAsync(false);
        };
    }

    private async Task OpenSettingsAsync()
    {
        var dialog = new SettingsDialog(_ctx, _config) { Owner = this };
        // A cancelled or closed dialog returns false or null, so nothing is saved or applied.
        if (dialog.ShowDialog() != true) return;
        _config.Save(_ctx.ConfigPath);
        Title = _config.Title;
        // The check runs only after saving, so the new settings are kept whatever the check does.
        if (dialog.CheckUpdateRequested) await CheckForUpdateAsync(true);
    }

    /// <summary>The check at start shows only an offer; on request it also says "current" or the error.</summary>
    private async Task CheckForUpdateAsync(bool requested)
    {
        UpdateOffer? offer;
        // Any exception ends the check. At start it is swallowed without a message, so a failed
        // check never blocks the window.
        try { offer = await UpdateService.CheckAsync(_config.UpdateUrl); }
        catch (Exception ex)
        {
            if (requested)
                MessageDialog.Show(this, "Update", $"Die Update-Prüfung ist fehlgeschlagen:\n{ex.Message}", "\uE7BA");
            return;
        }
        if (offer is not null)
            new UpdateDialog(_ctx, offer) { Owner = this }.ShowDialog();
        else if (requested)
            MessageDialog.Show(this, "Update", $"NeoLaunch {UpdateService.DisplayVersion} ist aktuell.");
    }

    /// <summary>"42,9 MB": B, KB, MB, GB with German decimals.</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double size = bytes;
        int unit = 0;
        // Divides by 1024 until the value drops below 1024 or the unit reaches GB. For 44960854
        // bytes that gives about 43907 KB, then 42.88 MB, shown as "42,9 MB". Past GB nothing more
        // is divided, so 5 TB shows as "5120,0 GB".
        for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
        // Plain bytes keep no decimals ("512 B"). Larger units get one decimal with the German
        // comma.
        return string.Format(CultureInfo.GetCultureInfo("de-DE"), unit == 0 ? "{0} {1}" : "{0:0.0} {1}", size, units[unit]);
    }
}
