namespace NeoLaunch.Core;

/// <summary>Wo der Launcher läuft: die exe, ihr Laufwerk und die Konfiguration daneben.</summary>
public sealed class LauncherContext
{
    /// <summary>The root defaults to the exe's drive or share; tests pass a folder instead.</summary>
    public LauncherContext(string exePath, string? root = null)
    {
        ExePath = exePath;
        Root = root ?? DrivePaths.GetRoot(exePath) ?? "";
    }

    public string ExePath { get; }
    public string Root { get; }
    public string ConfigPath => Path.Combine(Path.GetDirectoryName(ExePath)!, "NeoLaunch.json");

    /// <summary>"E:\Tools\NeoLaunch.exe" gives "Tools\NeoLaunch.exe", as autorun.inf and the helper store it.</summary>
    public string ExeRelative => Path.GetRelativePath(Root, ExePath);

    public bool IsSystemDrive =>
        string.Equals(Root, DrivePaths.GetRoot(Environment.GetEnvironmentVariable("SystemDrive") ?? ""), StringComparison.OrdinalIgnoreCase);
}
