namespace NeoLaunch.Core;

/// <summary>Ein hier registrierter Stick: Seriennummer + Echtheits-Token + Start-EXE.</summary>
public sealed class RegisteredStick
{
    public uint VolumeSerial { get; set; }
    public string Token { get; set; } = "";
    /// <summary>EXE relativ zur Stickwurzel.</summary>
    public string ExeRelative { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>
/// Registry des Rechners: welche Sticks bereits mit dem Launcher eingerichtet sind.
/// Ein Stick wird über Seriennummer und Token wiedererkannt.
/// </summary>
public sealed class HelperRegistry
{
    public List<RegisteredStick> Sticks { get; set; } = new();

    /// <summary>
    /// Both serial and token must match, and the token comparison is case-sensitive. One serial can
    /// belong to several entries; see CandidatesFor.
    /// </summary>
    public RegisteredStick? Find(uint serial, string token) =>
        Sticks.FirstOrDefault(s => s.VolumeSerial == serial && string.Equals(s.Token, token, StringComparison.Ordinal));

    public IEnumerable<RegisteredStick> CandidatesFor(uint serial) =>
        Sticks.Where(s => s.VolumeSerial == serial);

    public bool Contains(string token) => Sticks.Any(s => string.Equals(s.Token, token, StringComparison.Ordinal));

    /// <summary>
    /// The token is the key. An entry with the same token is replaced and moved to the end, even if
    /// its serial differs.
    /// </summary>
    public void Upsert(RegisteredStick stick)
    {
        Sticks.RemoveAll(s => string.Equals(s.Token, stick.Token, StringComparison.Ordinal));
        Sticks.Add(stick);
    }

    public bool Remove(string token) =>
        Sticks.RemoveAll(s => string.Equals(s.Token, token, StringComparison.Ordinal)) > 0;
}
