/*
 * Shows a modal single-line text prompt in the NeonWindow style, with Cancel and OK buttons. Ask
 * builds the dialog, shows it modally and returns the trimmed text on OK or null otherwise. OK
 * stays disabled while the trimmed text is empty, so a confirmed answer is never blank.
 */
using System.Windows;
using System.Windows.Controls;
using NeoLaunch.Controls;

namespace NeoLaunch.Dialogs;

/// <summary>Einzeiliges Eingabefenster im NeoLaunch-Stil.</summary>
public sealed class InputDialog : NeonWindow
{
    private readonly TextBox _box;

    private InputDialog(string title, string prompt, string value, string glyph)
    {
        Title = title;
        Glyph = glyph;
        Width = 460;

        var panel = new StackPanel();

        panel.Children.Add(new TextBlock
        {
            Text = prompt,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });

        // MaxLength limits only what the user types, so a longer value passed in is not cut.
        _box = new TextBox { Text = value, FontSize = 14, MaxLength = 60 };
        panel.Children.Add(_box);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0),
        };

        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => CloseDialog(false);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 110 };
        ok.SetResourceReference(StyleProperty, "PrimaryButton");
        ok.Click += (_, _) => CloseDialog(true);

        // Whitespace counts as empty: for "   " the trimmed length is 0 and OK is disabled.
        _box.TextChanged += (_, _) => ok.IsEnabled = _box.Text.Trim().Length > 0;
        // Text was set at construction before the handler above was attached, so the starting
        // state of OK is set here directly.
        ok.IsEnabled = value.Trim().Length > 0;

        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        Content = panel;
        // Focus and select-all run after the window is loaded, so typing replaces the prefilled
        // value.
        Loaded += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }

    /// <summary>Fragt einen einzeiligen Text ab. Gibt null bei Abbruch zurück.</summary>
    public static string? Ask(Window? owner, string title, string prompt, string value, string glyph = "\uE70F")
    {
        var dialog = new InputDialog(title, prompt, value, glyph) { Owner = owner };
        // ShowDialog returns a nullable bool, and only true counts as OK; Escape through IsCancel,
        // the cancel button or any other close yields null.
        return dialog.ShowDialog() == true ? dialog._box.Text.Trim() : null;
    }
}
