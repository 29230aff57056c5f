/*
 * Shows an available update and installs it. Install_Click disables Install, turns Later into a
 * cancel button, and awaits UpdateService.InstallAsync while a progress callback updates the bar
 * and text. On success it restarts with "--updated" and shuts the application down. On
 * cancellation or failure it restores the buttons. _cts exists only while an install runs, so
 * Later and window closing can cancel a download, while the Closing handler blocks closing during
 * the replace step.
 */
using System.Windows;
using NeoLaunch.Controls;
using NeoLaunch.Core;
using NeoLaunch.Services;

namespace NeoLaunch.Dialogs;

public partial class UpdateDialog : NeonWindow
{
    private readonly LauncherContext _ctx;
    private readonly UpdateOffer _offer;
    /// <summary>
    /// Non-null only while Install_Click runs; its finally block disposes the source and resets the
    /// field to null.
    /// </summary>
    private CancellationTokenSource? _cts;

    public UpdateDialog(LauncherContext ctx, UpdateOffer offer)
    {
        _ctx = ctx;
        _offer = offer;
        InitializeComponent();

        Heading.Text = $"NeoLaunch {offer.Label} ist da";
        CurrentText.Text = UpdateService.DisplayVersion;
        NewText.Text = offer.Label;
        // A missing build time or a size of 0 or less shows a dash.
        BuiltText.Text = offer.BuiltAt?.ToLocalTime().ToString("dd.MM.yyyy, HH:mm 'Uhr'") ?? "–";
        SizeText.Text = offer.Size > 0 ? MainWindow.FormatSize(offer.Size) : "–";

        // Während die exe ersetzt wird, bleibt das Fenster offen; beim
        // Herunterladen bricht Schließen den Vorgang ab.
        Closing += (_, e) =>
        {
            // Closing is refused only during a running install once the progress text says the exe
            // is being replaced, which the progress callback sets when p reaches 1.
            if (_cts is not null && !InstallButton.IsEnabled &&
                ProgressText.Text.StartsWith("Ersetze", StringComparison.Ordinal))
            {
                e.Cancel = true;
                return;
            }
            _cts?.Cancel();
        };
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // During a download this button reads "Abbrechen" and cancels the running install.
        _cts?.Cancel();
        CloseDialog(false);
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        LaterButton.Content = "Abbrechen";
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressText.Text = "Lade herunter …";

        _cts = new CancellationTokenSource();
        // p is a fraction: 0.42 shows as about 42 percent, and any p of 1 or more switches to the
        // replace text that the Closing handler checks.
        var progress = new Progress<double>(p =>
        {
            Progress.Value = p;
            ProgressText.Text = p < 1
                ? $"Lade herunter … {p:P0}" + (_offer.Size > 0 ? $" von {MainWindow.FormatSize(_offer.Size)}" : "")
                : "Ersetze NeoLaunch.exe …";
        });

        try
        {
            await UpdateService.InstallAsync(_ctx, _offer, progress, _cts.Token);
            ProgressText.Text = "Fertig – NeoLaunch startet neu …";
            UpdateService.Restart(_ctx, "--updated");
            // Restart is requested before shutdown so the new exe comes up as this process ends.
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // A cancellation only restores the buttons and shows no message.
            ProgressPanel.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            LaterButton.Content = "Später";
        }
        catch (Exception ex)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            LaterButton.Content = "Später";
            MessageDialog.Show(this, "Update fehlgeschlagen",
                $"{ex.Message}\n\nDie bisherige Version bleibt unverändert. Ist der Stick schreibgeschützt oder voll?", "\uE7BA");
        }
        finally
        {
            // Nulling after Dispose keeps Later and Closing from calling Cancel on a disposed
            // source, which would throw.
            _cts?.Dispose();
            _cts = null;
        }
    }
}
