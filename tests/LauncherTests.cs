/*
 * Checks on a temporary stick that settings written to the launcher's JSON file load back
 * unchanged, generated stick token included. Also checks that the context derives the executable's
 * path relative to the root and places the config file beside it.
 */
using NeoLaunch.Core;

namespace NeoLaunch.Tests;

public sealed class LauncherConfigTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        using var stick = new TempStick();
        var ctx = stick.Context();
        var config = LauncherConfig.Load(ctx.ConfigPath);
        Assert.Equal("DORDANOR Office", config.Title);
        Assert.True(config.CheckForUpdates);

        // As SettingsDialog's Ok_Click sets them and MainWindow saves them.
        config.Title = "Meine Apps";
        config.DriveLabel = "Büro-Stick";
        config.AfterLaunch = AfterLaunch.Close;
        config.CheckForUpdates = false;
        config.Save(ctx.ConfigPath);

        var loaded = LauncherConfig.Load(ctx.ConfigPath);
        // One tuple reports all five fields in a single failure. StickToken is never set here, so
        // the generated value itself must round-trip.
        Assert.Equal(("Meine Apps", "Büro-Stick", AfterLaunch.Close, false, config.StickToken),
            (loaded.Title, loaded.DriveLabel, loaded.AfterLaunch, loaded.CheckForUpdates, loaded.StickToken));
    }
}

public sealed class LauncherContextTests
{
    [Fact]
    public void ExeRelativeAndConfigPath()
    {
        using var stick = new TempStick();
        var ctx = stick.Context();
        Assert.Equal(Path.Combine("Tools", "NeoLaunch.exe"), ctx.ExeRelative);
        Assert.Equal(Path.Combine(stick.Root, "Tools", "NeoLaunch.json"), ctx.ConfigPath);
    }

    [Fact]
    public void IsSystemDrive()
    {
        // The match ignores letter case. The variable changes for the whole test process.
        Environment.SetEnvironmentVariable("SystemDrive", "Q:");
        Assert.True(new LauncherContext(@"q:\NeoLaunch\NeoLaunch.exe").IsSystemDrive);
        Assert.False(new LauncherContext(@"E:\NeoLaunch\NeoLaunch.exe").IsSystemDrive);
    }
}
