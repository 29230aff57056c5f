using System.Diagnostics;

namespace NeoLaunch.Services;

public static class AppStarter
{
    /// <summary>Öffnet den Explorer mit der Datei markiert.</summary>
    public static void ShowInExplorer(string path) => Process.Start("explorer.exe", $"/select,\"{path}\"");
}
