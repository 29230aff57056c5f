/*
 * Decides from an update feed's JSON whether a newer build of this program is on offer. Evaluate
 * finds the program's entry, requires a version, a 64-character hash and an absolute https link,
 * and compares the feed version with the local one taken from the informational version. For equal
 * versions, differing commits count as an update, and SourceCommit picks the label for a rebuild
 * from the same source. A missing or invalid field gives null instead of an offer.
 */
using System.Text.Json;

namespace NeoLaunch.Core;

/// <summary>Ein verfügbares Update (Auszug aus der latest.json).</summary>
public sealed record UpdateOffer(
    string Version,          // "1.0.3"
    string Commit,            // Quell-Commit
    string Label,             // "1.0.3 (9dc5491)"
    string DownloadUrl,       // EXE-Download
    string Sha256,
    long Size,
    DateTimeOffset? BuiltAt);

/// <summary>Update-Prüfung gegen das offizielle Update-Feed.</summary>
public static class UpdateCheck
{
    public const string DefaultUrl = "https://updates-new.example/download/latest.json";
    public const string LegacyUrl = "https://updates.example/download/latest.json";

    public const string ProgramName = "NeoLaunch";

    /// <summary>
    /// Wertet eine latest.json aus.
    /// Neu, wenn die Version höher ist ODER bei gleicher Versionsziffer ein anderer Quell-Commit
    /// (auch ältere, abweichende Varianten gelten als veraltet). null = aktuell/neuer.
    /// Format: { "programs": [ { "name": "NeoLaunch", "version": "1.0.3", "commit": "…",
    ///   "files": { "exe": { "sha256": "…", "size": 44960854, "url": "…exe" } } } ] }
    /// </summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion)
    {
        // Malformed JSON throws here instead of returning null.
        using var doc = JsonDocument.Parse(latestJson);
        JsonElement? progOpt = FindProgram(doc.RootElement);
        if (progOpt == null) return null;
        JsonElement prog = progOpt.Value;

        string version = Str(prog, "version");
        string commit = Str(prog, "commit");
        if (version.Length == 0 || !prog.TryGetProperty("files", out JsonElement files)
            || !files.TryGetProperty("exe", out JsonElement exe)) return null;

        // The hash is lowercased and must have 64 characters; the link must be an absolute https
        // URI.
        string sha = Str(exe, "sha256").ToLowerInvariant();
        string url = Str(exe, "archive_url"); // voller EXE-Build (Icons/Ressourcen enthalten)
        if (url.Length == 0)
            url = Str(exe, "url"); // Altschema (nur Verweis)
        if (sha.Length != 64 || !Uri.TryCreate(url, UriKind.Absolute, out var _)
            || new Uri(url).Scheme != Uri.UriSchemeHttps) return null;

        // "1.2.0+abc1234" splits into "1.2.0" and "abc1234"; without a "+" the commit is empty,
        // which turns off the commit comparison.
        var (localBase, localCommit) = SplitInformational(localInformationalVersion);
        int cmp = CompareVersions(version, localBase);
        // Bei gleicher Version gilt nur ein abweichender Quell-Commit als Update; stimmt
        // einer der beiden Commits als Präfix mit dem anderen überein — keine Meldung.
        bool newerCommit = cmp == 0 && localCommit.Length > 0 && commit.Length > 0
            && !commit.StartsWith(localCommit, StringComparison.OrdinalIgnoreCase)
            && !localCommit.StartsWith(commit, StringComparison.OrdinalIgnoreCase);
        // An older feed version returns null even if its commit differs.
        if (cmp <= 0 && !newerCommit) return null;

        // A missing or non-integer size gives 0; a missing or unparsable built_at gives null.
        long size = exe.TryGetProperty("size", out JsonElement szEl) && szEl.TryGetInt64(out long sz) ? sz : 0;
        DateTimeOffset? built = DateTimeOffset.TryParse(Str(prog, "built_at"), out var t) ? t : null;
        string label = Str(prog, "version_label");
        if (label.Length == 0)
            label = version;
        // The label is rebuilt only for equal versions. The part before the first "." names the
        // source commit, so remote "abcdef1234.2" against local "abcdef1234.1" gives "1.2.0
        // (abcdef1, neue Icons)", while a different source gives just "1.2.0 (abcdef1)".
        if (cmp == 0 && commit.Length >= 7)
        {
            string? builtCommit = SourceCommit(commit);
            bool binaryOnly = builtCommit is { Length: >= 7 } &&
                string.Equals(builtCommit, SourceCommit(localCommit), StringComparison.OrdinalIgnoreCase);
            label = binaryOnly
                ? $"{version} ({commit[..7]}, neue Icons)"
                : $"{version} ({commit[..7]})";
        }
        return new UpdateOffer(version, commit, label, url, sha, size, built);
    }

    private static JsonElement? FindProgram(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("programs", out JsonElement programs))
            return null;
        // An array is searched for the first entry whose name matches case-insensitively; an
        // object is looked up with the exact program name as its key.
        if (programs.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement p in programs.EnumerateArray())
                if (string.Equals(Str(p, "name"), ProgramName, StringComparison.OrdinalIgnoreCase)) return p;
        }
        else if (programs.ValueKind == JsonValueKind.Object)
        {
            if (programs.TryGetProperty(ProgramName, out JsonElement p)) return p;
        }
        return null;
    }

    public static string SourceCommit(string commit)
    {
        int i = commit.IndexOf('.');
        // Example: "abcdef1234.2" gives "abcdef1234".
        return i < 0 ? commit : commit[..i];
    }

    public static (string Base, string Commit) SplitInformational(string informational)
    {
        string info = (informational ?? "").Trim();
        int i = info.IndexOf('+');
        return i < 0 ? (info, "") : (info[..i], info[(i + 1)..]);
    }

    public static int CompareVersions(string a, string b)
    {
        var (ap, aPre) = Split(a.Trim());
        var (bp, bPre) = Split(b.Trim());
        // Missing parts count as 0, so "1.2" equals "1.2.0"; the first differing number decides.
        int n = Math.Max(ap.Length, bp.Length);
        for (int i = 0; i < n; i++)
        {
            int x = i < ap.Length ? ap[i] : 0;
            int y = i < bp.Length ? bp[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // With equal numbers a release ranks above a pre-release ("1.0.0" over "1.0.0-beta"), and
        // two pre-release tags are compared ordinally.
        if (aPre.Length == 0 && bPre.Length > 0) return 1;
        if (aPre.Length > 0 && bPre.Length == 0) return -1;
        return string.CompareOrdinal(aPre, bPre);
    }

    /// <summary>
    /// Yields "" for a non-object, a missing property or a non-string value, so a numeric version
    /// counts as missing.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    internal static (int[] Core, string Pre) Split(string v)
    {
        // Splits at the first "-": "1.4-rc1" gives [1, 4] and "rc1"; pieces that are not integers
        // become 0.
        int dash = v.IndexOf('-');
        return ((dash < 0 ? v : v[..dash]).Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray(),
                dash < 0 ? "" : v[(dash + 1)..]);
    }
}
