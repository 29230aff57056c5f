/*
 * Converts program paths between an absolute run-time form and a stored form that keeps working
 * when the launcher's drive gets another letter. GetRoot finds a drive or UNC share root, and
 * Normalize builds on it to produce the canonical backslash form that the other methods work on.
 * ToStored drops the launcher's own drive, and Resolve expands the tokens and prefixes the current
 * launcherRoot.
 */
namespace NeoLaunch.Core;

public static class DrivePaths
{
    public const string RootToken = "{ROOT}";
    public const string LauncherDirToken = "{LAUNCHER}";

    public static string? GetRoot(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Drive letters are uppercased, so "c:foo" and "C:\x" both give "C:\"; a drive root is
        // always three characters.
        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
            return char.ToUpperInvariant(path[0]) + ":\\";
        // A UNC path needs both server and share to form a root, e.g. "\\srv\share\a" gives
        // "\\srv\share\"; "\\?\" paths and a rooted "\a" have no root.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            string[] parts = path[2..].Split('\\', '/');
            if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0)
                return @"\\" + parts[0] + @"\" + parts[1] + @"\";
        }
        return null;
    }

    public static bool IsAbsolute(string path) => GetRoot(path) != null;

    public static string ToStored(string fullPath, string launcherRoot)
    {
        string full = Normalize(fullPath);
        string? root = GetRoot(full);
        string? baseRoot = GetRoot(launcherRoot);
        if (root == null || baseRoot == null || !string.Equals(root, baseRoot, StringComparison.OrdinalIgnoreCase))
            return full;
        // Same drive as the launcher: "E:\Apps\x.exe" with root "E:\" becomes "\Apps\x.exe", which
        // Resolve later reattaches to whatever drive the launcher is on.
        return @"\" + full[root.Length..].TrimStart('\\');
    }

    public static string Resolve(string stored, string launcherRoot, string? launcherDir = null)
    {
        string expanded = ExpandTokens(stored.Trim(), launcherRoot, launcherDir);
        if (expanded.Length == 0) return expanded;
        expanded = Normalize(expanded);
        if (IsAbsolute(expanded)) return expanded;
        // Relative and drive-relative results are joined to the launcher's root, e.g.
        // "\Apps\x.exe" with launcherRoot "F:\" gives "F:\Apps\x.exe"; if launcherRoot has no
        // recognisable root it is used as given.
        string baseRoot = (GetRoot(launcherRoot) ?? launcherRoot).TrimEnd('\\');
        return Normalize(baseRoot + "\\" + expanded.TrimStart('\\'));
    }

    public static string ExpandTokens(string value, string launcherRoot, string? launcherDir)
    {
        if (string.IsNullOrEmpty(value)) return value;
        string r = (GetRoot(launcherRoot) ?? launcherRoot).TrimEnd('\\');
        // The "{ROOT}\" form is replaced first so it does not get a doubled backslash;
        // "{ROOT}Apps" and "{ROOT}\Apps" both give "F:\Apps".
        value = value.Replace(RootToken + "\\", r + "\\", StringComparison.OrdinalIgnoreCase)
                     .Replace(RootToken, r + "\\", StringComparison.OrdinalIgnoreCase);
        // Without launcherDir the directory token stays in the text unchanged.
        if (launcherDir != null)
            value = value.Replace(LauncherDirToken, launcherDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        return value;
    }

    public static string RelativeToRoot(string fullPath)
    {
        string full = Normalize(fullPath);
        string? root = GetRoot(full);
        return root != null ? full[root.Length..].TrimStart('\\') : full.TrimStart('\\');
    }

    /// <summary>Ziel relativ zum Stick (und damit nach einem Restore portabel).</summary>
    public static bool IsPortable(string stored)
    {
        string t = stored.Trim();
        return t.StartsWith(RootToken, StringComparison.OrdinalIgnoreCase)
            || t.StartsWith(LauncherDirToken, StringComparison.OrdinalIgnoreCase)
            || !IsAbsolute(t);
    }

    public static string Normalize(string path)
    {
        path = path.Trim().Trim('"').Replace('/', '\\');
        string? root = GetRoot(path);
        string rest;
        string prefix;
        if (root != null)
        {
            prefix = root;
            // The root's backslash may be missing from the path, as in "d:foo", so the rest starts at it.
            rest = path.Length >= root.Length ? path[(root.Length - 1)..] : "";
            if (path.Length == 2) rest = "";
        }
        else
        {
            prefix = path.StartsWith('\\') ? "\\" : "";
            rest = path;
        }

        // ".." removes the previous segment; beyond a root it is dropped ("C:\a\..\..\b" gives
        // "C:\b"), while a plain relative path keeps it ("a\..\..\b" gives "..\b"). A
        // drive-relative "C:foo" comes out as "C:\foo".
        var stack = new List<string>();
        foreach (string part in rest.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                if (stack.Count > 0 && stack[^1] != "..") stack.RemoveAt(stack.Count - 1);
                else if (root == null && prefix.Length == 0) stack.Add(part);
                continue;
            }
            stack.Add(part);
        }
        return prefix + string.Join('\\', stack);
    }

    public static string GetDirectory(string path)
    {
        path = Normalize(path);
        int i = path.LastIndexOf('\\');
        if (i < 0) return "";
        string? root = GetRoot(path);
        // A separator inside the root, as in "C:\foo", yields the root itself rather than "C:".
        if (root != null && i < root.Length)
            return root;
        return path[..i];
    }

    public static string GetFileName(string path)
    {
        path = Normalize(path);
        int i = path.LastIndexOf('\\');
        return i < 0 ? path : path[(i + 1)..];
    }
}
