using NeoLaunch.Core;

namespace NeoLaunch.Tests;

/// <summary>A temp folder as a stick's root, with the launcher at Tools/NeoLaunch.exe.</summary>
public sealed class TempStick : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("neolaunch-").FullName;

    public TempStick() => Directory.CreateDirectory(Path.Combine(Root, "Tools"));

    public LauncherContext Context(string exe = "NeoLaunch.exe") => new(Path.Combine(Root, "Tools", exe), Root);

    public void Dispose() => Directory.Delete(Root, true);
}
