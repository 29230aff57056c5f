/*
 * Holds the launcher's settings, its app tiles and their groups, and reads and writes them as one
 * indented JSON file. Apps refer to groups by GroupId.
 */
using System.Text.Json;

namespace NeoLaunch.Core;

public enum AfterLaunch { KeepOpen, Minimize, Close }

public sealed class AppEntry
{
    /// <summary>
    /// Each new instance gets a fresh 32-digit GUID. On loading, a stored Id overwrites it, and a
    /// file without an Id gives a new one on each load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Arguments { get; set; } = "";
    /// <summary>Leer = Standard: Ordner der Programm-Datei.</summary>
    public string WorkingDirectory { get; set; } = "";
    public bool RunAsAdmin { get; set; }
    /// <summary>Id der Untergruppe oder null für die nicht zugeordneten.</summary>
    public string? GroupId { get; set; }
    public int LaunchCount { get; set; }
    public DateTime? LastLaunch { get; set; }
    /// <summary>
    /// The copy is shallow and keeps the same Id.
    /// </summary>
    public AppEntry Clone() => (AppEntry)MemberwiseClone();
}

public sealed class AppGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool Collapsed { get; set; }
}

public sealed class LauncherConfig
{
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    public string Title { get; set; } = "DORDANOR Office";
    /// <summary>Bezeichnung für die Windows-Verknüpfung und den Autostart-Eintrag.</summary>
    public string DriveLabel { get; set; } = "DORDANOR Office";
    /// <summary>
    /// These serializer options write enums as numbers, so reordering AfterLaunch changes the
    /// meaning of saved files.
    /// </summary>
    public AfterLaunch AfterLaunch { get; set; } = AfterLaunch.Minimize;
    /// <summary>Echtheits-Token des Sticks; zusammen mit der Seriennummer in der
    /// HelperRegistry abgeglichen.</summary>
    public string StickToken { get; set; } = Guid.NewGuid().ToString("N");
    public bool LargeTiles { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateUrl { get; set; } = UpdateCheck.DefaultUrl;
    public bool AutorunHandled { get; set; }
    public bool UngroupedCollapsed { get; set; }

    public List<AppGroup> Groups { get; set; } = new();
    public List<AppEntry> Apps { get; set; } = new();

    /// <summary>
    /// Shared by Load and Save. Malformed JSON makes Load throw, and a literal JSON null gives the
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>A missing file gives the defaults.</summary>
    public static LauncherConfig Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOptions) ?? new() : new();

    /// <summary>
    /// Replaces the whole file with the current state.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
}
