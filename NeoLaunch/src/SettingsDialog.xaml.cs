/*
 * Edits a shared LauncherConfig and manages this drive's autorun.inf and background helper. The
 * constructor copies the config into the controls, and RefreshAutostart derives the status dots,
 * texts and buttons from the live autorun and helper state. The autorun and helper buttons act at
 * once and then call RefreshAutostart, so their effects stay even if the dialog is later
 * cancelled. Only Ok_Click writes values back into _config, and the caller reads
 * CheckUpdateRequested after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeoLaunch.Controls;
using NeoLaunch.Core;
using NeoLaunch.Services;

namespace NeoLaunch.Dialogs;

public partial class SettingsDialog : NeonWindow
{
    private readonly LauncherContext _ctx;
    private readonly LauncherConfig _config;
    /// <summary>
    /// Built from the context and used both to read the current autorun state and to write or
    /// remove the file.
    /// </summary>
    private readonly AutorunService _autorun;

    /// <summary>Gesetzt, wenn der Nutzer aus den Einstellungen heraus nach
    /// einem Update suchen will – der Aufrufer startet dann die Prüfung.</summary>
    public bool CheckUpdateRequested { get; private set; }

    public SettingsDialog(LauncherContext ctx, LauncherConfig config)
    {
        _ctx = ctx;
        _config = config;
        _autorun = new AutorunService(ctx);
        InitializeComponent();

        TitleBox.Text = config.Title;
        LabelBox.Text = config.DriveLabel;
        // Each radio button is matched against one value, so exactly one is checked for the three
        // known AfterLaunch values.
        AfterKeep.IsChecked = config.AfterLaunch == AfterLaunch.KeepOpen;
        AfterMin.IsChecked = config.AfterLaunch == AfterLaunch.Minimize;
        AfterClose.IsChecked = config.AfterLaunch == AfterLaunch.Close;

        ConfigText.Text = ctx.ConfigPath;
        ConfigText.ToolTip = ctx.ConfigPath;
        ExeText.Text = ctx.ExePath;
        ExeText.ToolTip = ctx.ExePath;
        VersionText.Text = $"NeoLaunch {UpdateService.DisplayVersion} · GalvoVel";
        UpdateBox.IsChecked = config.CheckForUpdates;
        UpdateVersionText.Text =
            $"Installiert: {UpdateService.DisplayVersion}. " +
            "Neue Versionen werden geprüft (SHA-256) und ersetzen die exe auf dem Stick.";

        // Runs last so the status section reflects the drive as it is when the dialog opens.
        RefreshAutostart();
    }

    /// <summary>
    /// Reads the state fresh on every call instead of caching it, so it also picks up changes made
    /// by the click handlers.
    /// </summary>
    private void RefreshAutostart()
    {
        var state = _autorun.GetState();
        // Missing maps to the muted brush and Ours to Success, while OursOutdated and Foreign both
        // fall to Warning.
        string brush = state switch
        {
            AutorunState.Missing => "TextMute",
            AutorunState.Ours    => "Success",
            _                    => "Warning",
        };
        SetDot(AutorunDot, brush);

        AutorunText.Text = state switch
        {
            AutorunState.Ours         => $"{_autorun.InfPath} → {_ctx.ExeRelative}. Explorer zeigt Symbol und Namen des Sticks.",
            AutorunState.OursOutdated => "Die autorun.inf zeigt auf einen alten Ort von NeoLaunch – bitte aktualisieren.",
            AutorunState.Foreign      => "Auf dem Laufwerk liegt eine autorun.inf eines anderen Programms. „Ersetzen“ überschreibt sie.",
            _                         => "Keine autorun.inf vorhanden.",
        };
        AutorunWrite.Content = state switch
        {
            AutorunState.Missing => "Anlegen",
            AutorunState.Foreign => "Ersetzen",
            _                    => "Aktualisieren",
        };
        // Auf dem Systemlaufwerk wäre das sinnlos – es gibt dort keinen Autorun.
        AutorunWrite.IsEnabled = !_ctx.IsSystemDrive;
        // Removal is offered only for NeoLaunch's own file, current or outdated; a foreign file
        // can only be replaced.
        AutorunRemove.IsEnabled = state is AutorunState.Ours or AutorunState.OursOutdated;

        bool helper = HelperService.IsEnabledFor(_config.StickToken);
        bool running = HelperService.IsRunning();
        // Enabled and running gives Success, enabled but not running gives Warning, and disabled
        // gives the muted brush.
        SetDot(HelperDot, helper ? (running ? "Success" : "Warning") : "TextMute");
        HelperText.Text = helper
            ? (running
                ? "Aktiv. Der Helfer läuft unsichtbar im Hintergrund und öffnet nur diesen Stick."
                : "Eingerichtet, läuft aber gerade nicht – startet bei der nächsten Anmeldung.")
            : "Aus. Windows öffnet Programme auf USB-Sticks nicht von selbst; der Helfer (ohne Adminrechte) übernimmt das auf diesem PC.";
        HelperToggle.Content = helper ? "Deaktivieren" : "Aktivieren";
        // Uses the same system-drive guard as the autorun write button.
        HelperToggle.IsEnabled = !_ctx.IsSystemDrive;
    }

    private void SetDot(System.Windows.Shapes.Shape dot, string brushKey)
        => dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);

    /// <summary>
    /// Falls back to the trimmed title when the label is blank. For example, label "  " and title "
    /// Tools " give "Tools".
    /// </summary>
    private string Label => string.IsNullOrWhiteSpace(LabelBox.Text)
        ? TitleBox.Text.Trim()
        : LabelBox.Text.Trim();

    private void AutorunWrite_Click(object sender, RoutedEventArgs e)
    {
        // The state is read again at click time, and confirmation is asked only for a foreign
        // file.
        if (_autorun.GetState() == AutorunState.Foreign &&
            !MessageDialog.Confirm(this, "autorun.inf ersetzen",
                $"{_autorun.InfPath} stammt von einem anderen Programm. Wirklich ersetzen?", "Ersetzen"))
            return;
        // A failure shows a message, and the refresh below runs either way so the display matches
        // what is on disk.
        try { _autorun.Write(Label, true); }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "autorun.inf",
                $"Die autorun.inf konnte nicht geschrieben werden:\n{ex.Message}", "\uE7BA");
        }
        RefreshAutostart();
    }

    private void AutorunRemove_Click(object sender, RoutedEventArgs e)
    {
        try { _autorun.Remove(); }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "autorun.inf",
                $"Die autorun.inf konnte nicht entfernt werden:\n{ex.Message}", "\uE7BA");
        }
        RefreshAutostart();
    }

    private void HelperToggle_Click(object sender, RoutedEventArgs e)
    {
        // The wait cursor is reset in finally, so an exception from Enable or Disable cannot leave
        // it set.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Decides the direction from the current helper state, not from the button caption.
            if (HelperService.IsEnabledFor(_config.StickToken))
                HelperService.Disable(_config.StickToken);
            else
                HelperService.Enable(_ctx, _config);
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Anstecken-Helfer", ex.Message, "\uE7BA");
        }
        finally { Mouse.OverrideCursor = null; }
        RefreshAutostart();
    }

    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Sets the flag and then reuses the OK path, so settings are saved and the dialog closes
        // with true for the caller to act on.
        CheckUpdateRequested = true;
        Ok_Click(sender, e);
    }

    private void ShowConfig_Click(object sender, RoutedEventArgs e)
        => AppStarter.ShowInExplorer(_ctx.ConfigPath);

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseDialog(false);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Must be computed before DriveLabel is overwritten two lines below, or it would always be
        // false.
        bool labelChanged = Label != _config.DriveLabel;
        // A blank title becomes "Meine Apps", while the label logic above still uses the raw title
        // text.
        _config.Title = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Meine Apps" : TitleBox.Text.Trim();
        _config.DriveLabel = Label;
        // Close takes precedence over Minimize. If no radio button is checked, KeepOpen is the
        // default.
        _config.AfterLaunch = AfterClose.IsChecked == true ? AfterLaunch.Close
                            : AfterMin.IsChecked == true   ? AfterLaunch.Minimize
                                                           : AfterLaunch.KeepOpen;

        // Wer eine eigene autorun.inf hatte, dem halten wir den Namen nach.
        if (labelChanged && _autorun.GetState() is AutorunState.Ours or AutorunState.OursOutdated)
        {
            // Errors are discarded here so a failed rename does not block saving the other
            // settings.
            try { _autorun.Write(_config.DriveLabel, false); } catch { }
        }

        // Unlike the autorun and helper actions, this value reaches the config only through OK.
        _config.CheckForUpdates = UpdateBox.IsChecked == true;
        // Ziel, Titel und Name im Agenten nachziehen.
        HelperService.Refresh(_ctx, _config);
        CloseDialog(true);
    }
}
