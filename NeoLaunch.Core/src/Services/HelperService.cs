using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using NeoLaunch.Core;

namespace NeoLaunch.Services;

/// <summary>
/// Der Anstecken-Helfer: läuft ohne Adminrechte unsichtbar auf diesem PC und öffnet den Launcher,
/// wenn ein hier registrierter Stick angesteckt wird.
/// </summary>
public static class HelperService
{
    private const string MutexName = @"Local\NeoLaunch.Helper";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "NeoLaunch Helper";

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "NeoLaunch");
    private static string RegistryPath => Path.Combine(Folder, "helper.json");
    private static string HelperExe => Path.Combine(Folder, "NeoLaunch.exe");

    private static HelperRegistry Load() =>
        File.Exists(RegistryPath) ? JsonSerializer.Deserialize<HelperRegistry>(File.ReadAllText(RegistryPath)) ?? new() : new();

    private static void Save(HelperRegistry registry)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(RegistryPath, JsonSerializer.Serialize(registry));
    }

    public static bool IsEnabledFor(string token) => Load().Contains(token);

    public static bool IsRunning()
    {
        if (!Mutex.TryOpenExisting(MutexName, out Mutex? mutex)) return false;
        mutex.Dispose();
        return true;
    }

    [SupportedOSPlatform("windows")]
    public static void Enable(LauncherContext ctx, LauncherConfig config)
    {
        Register(Load(), ctx, config);
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            run.SetValue(RunValue, $"\"{HelperExe}\" --helper");
        // A running helper keeps its copy locked, and it reads the new entry by itself.
        if (IsRunning()) return;
        File.Copy(ctx.ExePath, HelperExe, true);
        Process.Start(HelperExe, "--helper");
    }

    [SupportedOSPlatform("windows")]
    public static void Disable(string token)
    {
        var registry = Load();
        registry.Remove(token);
        Save(registry);
        // The running helper ends by itself once no stick is left.
        if (registry.Sticks.Count == 0)
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
            run?.DeleteValue(RunValue, false);
        }
    }

    /// <summary>Renews this stick's entry (exe path and label) when it is registered.</summary>
    public static void Refresh(LauncherContext ctx, LauncherConfig config)
    {
        var registry = Load();
        if (registry.Contains(config.StickToken)) Register(registry, ctx, config);
    }

    private static void Register(HelperRegistry registry, LauncherContext ctx, LauncherConfig config)
    {
        registry.Upsert(new RegisteredStick
        {
            VolumeSerial = VolumeSerial(ctx.Root),
            Token = config.StickToken,
            ExeRelative = ctx.ExeRelative,
            Label = config.DriveLabel,
        });
        Save(registry);
    }

    /// <summary>The helper's run: opens the launcher of each registered stick that is plugged in.</summary>
    public static void Run()
    {
        using var mutex = new Mutex(true, MutexName, out bool owned);
        if (!owned) return;
        // Drives that are there at the start count as seen: the launcher that started the helper runs already.
        var seen = ReadyDrives();
        HelperRegistry registry;
        while ((registry = Load()).Sticks.Count > 0)
        {
            var now = ReadyDrives();
            foreach (string root in now.Except(seen))
            {
                try
                {
                    if (FindLauncher(registry, root, VolumeSerial(root)) is { } exe)
                        Process.Start(exe);
                }
                catch (Exception) { } // a drive that went away or can't be read is skipped
            }
            seen = now;
            Thread.Sleep(2000);
        }
    }

    /// <summary>
    /// The launcher on the drive at root whose config holds a token registered with that serial,
    /// or null.
    /// </summary>
    public static string? FindLauncher(HelperRegistry registry, string root, uint serial)
    {
        foreach (var candidate in registry.CandidatesFor(serial))
        {
            var ctx = new LauncherContext(Path.Combine(root, candidate.ExeRelative), root);
            if (registry.Find(serial, LauncherConfig.Load(ctx.ConfigPath).StickToken) is { } stick)
                return Path.Combine(root, stick.ExeRelative);
        }
        return null;
    }

    private static HashSet<string> ReadyDrives() =>
        DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName).ToHashSet();

    private static uint VolumeSerial(string root) =>
        GetVolumeInformation(root, null, 0, out uint serial, out _, out _, null, 0) ? serial : throw new Win32Exception();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string rootPathName, char[]? volumeName, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        char[]? fileSystemName, int fileSystemNameSize);
}
