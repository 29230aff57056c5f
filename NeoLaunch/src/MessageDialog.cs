using System.Windows;
using System.Windows.Controls;
using NeoLaunch.Controls;

namespace NeoLaunch.Dialogs;

/// <summary>
/// Meldungs- und Rückfragefenster im NeoLaunch-Stil – für alles, was kein
/// Fortschritt ist und keine Eingabe braucht. MessageBox-Rahmen von 1995
/// wären hier der Bruch schlechthin.
/// </summary>
public sealed class MessageDialog : NeonWindow
{
    private MessageDialog(string title, string text, string glyph,
                          string okText, string? cancelText, bool danger)
    {
        Title = title;
        Glyph = glyph;
        Width = 480;

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 20,
            Margin = new Thickness(0, 0, 0, 20),
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };

        if (cancelText is not null)
        {
            var cancel = new Button { Content = cancelText, IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
            cancel.Click += (_, _) => CloseDialog(false);
            buttons.Children.Add(cancel);
        }

        var ok = new Button { Content = okText, IsDefault = true };
        ok.SetResourceReference(StyleProperty, danger ? "DangerButton" : "PrimaryButton");
        ok.Click += (_, _) => CloseDialog(true);
        buttons.Children.Add(ok);

        panel.Children.Add(buttons);
        Content = panel;

        // With focus on the primary button, Enter or Space confirms at once.
        Loaded += (_, _) => ok.Focus();
    }

    /// <summary>Zeigt eine Meldung mit OK. Fenster ohne erreichbaren Owner (etwa
    /// im Hintergrund-Prüflauf) werden mittig auf den Desktop gesetzt.</summary>
    public static void Show(Window? owner, string title, string text, string glyph = "\uE946")
    {
        // Show ignores the result, so closing by Escape or the title bar counts the same as OK.
        var dlg = new MessageDialog(title, text, glyph, "OK", null, false);
        // WPF refuses an Owner that has never been shown. An unloaded or missing owner therefore
        // falls back to centring on the screen.
        if (owner is not null && owner.IsLoaded)
            dlg.Owner = owner;
        else
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
    }

    /// <summary>Zweite Meinung einholen. Zerstörerisches ("Entfernen", "Ersetzen")
    /// kommt rot – die Farbe sagt schon vorher, was der Klick kostet.</summary>
    public static bool Confirm(Window? owner, string title, string text,
                               string okText, string glyph = "\uE897", bool danger = true)
    {
        // Unlike Show, the owner is set unconditionally here, so it must be null or a window that
        // has already been shown.
        var dlg = new MessageDialog(title, text, glyph, okText, "Abbrechen", danger) { Owner = owner };
        // Only the OK button yields true. Escape, Abbrechen and closing the window all yield
        // false.
        return dlg.ShowDialog() == true;
    }
}
