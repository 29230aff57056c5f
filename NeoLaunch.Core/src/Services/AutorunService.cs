using System.Text;
using NeoLaunch.Core;

namespace NeoLaunch.Services;

public enum AutorunState { Missing, Ours, OursOutdated, Foreign }

/// <summary>Die autorun.inf in der Wurzel des Sticks: Explorer zeigt damit Symbol und Namen.</summary>
public sealed class AutorunService
{
    // The first line marks a file written by the launcher.
    private const string Mark = "; NeoLaunch";

    private readonly LauncherContext _ctx;

    public AutorunService(LauncherContext ctx) => _ctx = ctx;

    public string InfPath => Path.Combine(_ctx.Root, "autorun.inf");

    public AutorunState GetState()
    {
        if (!File.Exists(InfPath)) return AutorunState.Missing;
        string[] lines = File.ReadAllLines(InfPath);
        if (lines.Length == 0 || lines[0].Trim() != Mark) return AutorunState.Foreign;
        return lines.Contains("open=" + _ctx.ExeRelative, StringComparer.OrdinalIgnoreCase)
            && lines.Contains("icon=" + _ctx.ExeRelative, StringComparer.OrdinalIgnoreCase)
            ? AutorunState.Ours
            : AutorunState.OursOutdated;
    }

    /// <summary>With replaceForeign false, another program's autorun.inf is left as it is.</summary>
    public void Write(string label, bool replaceForeign)
    {
        if (!replaceForeign && GetState() == AutorunState.Foreign) return;
        // UTF-16 with BOM, so that Windows reads a label with umlauts.
        File.WriteAllText(InfPath,
            $"{Mark}\r\n[autorun]\r\nopen={_ctx.ExeRelative}\r\nicon={_ctx.ExeRelative}\r\nlabel={label}\r\n",
            Encoding.Unicode);
    }

    public void Remove() => File.Delete(InfPath);
}
