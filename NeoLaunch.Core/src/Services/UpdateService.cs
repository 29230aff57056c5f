using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using NeoLaunch.Core;

namespace NeoLaunch.Services;

/// <summary>Prüft das Update-Feed, lädt die neue exe und setzt sie an die Stelle der alten.</summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new();

    /// <summary>The program's informational version, "1.0.3+9dc5491…".</summary>
    private static string InformationalVersion =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>"1.0.3 (9dc5491)", in the form of an offer's label.</summary>
    public static string DisplayVersion
    {
        get
        {
            var (version, commit) = UpdateCheck.SplitInformational(InformationalVersion);
            return commit.Length == 0 ? version : $"{version} ({commit[..Math.Min(7, commit.Length)]})";
        }
    }

    /// <summary>null when the installed version is current.</summary>
    public static async Task<UpdateOffer?> CheckAsync(string url) =>
        UpdateCheck.Evaluate(await Http.GetStringAsync(url), InformationalVersion);

    /// <summary>
    /// Progress stays below 1 while downloading; 1 means the exe is being replaced. On cancel or
    /// failure the download is deleted and ctx.ExePath stays as it was.
    /// </summary>
    public static async Task InstallAsync(LauncherContext ctx, UpdateOffer offer, IProgress<double> progress, CancellationToken ct)
    {
        string download = ctx.ExePath + ".download";
        try
        {
            using (var response = await Http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                long total = offer.Size > 0 ? offer.Size : response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(download);
                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    if (total > 0) progress.Report(Math.Min(read / (double)total, 0.99));
                }
            }

            string sha;
            await using (var file = File.OpenRead(download))
                sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
            if (sha != offer.Sha256)
                throw new InvalidDataException("Die heruntergeladene Datei ist beschädigt (SHA-256 stimmt nicht überein).");

            progress.Report(1);
            // A running exe can be renamed but not overwritten.
            File.Move(ctx.ExePath, OldPath(ctx), true);
            try { File.Move(download, ctx.ExePath); }
            catch
            {
                File.Move(OldPath(ctx), ctx.ExePath);
                throw;
            }
        }
        catch
        {
            File.Delete(download);
            throw;
        }
    }

    public static void Restart(LauncherContext ctx, string args) => Process.Start(ctx.ExePath, args);

    /// <summary>
    /// Deletes the exe that the update moved aside. The old process may still be ending, so this
    /// waits a few seconds for it.
    /// </summary>
    public static void RemoveOld(LauncherContext ctx)
    {
        for (int i = 0; i < 20 && File.Exists(OldPath(ctx)); i++)
        {
            try { File.Delete(OldPath(ctx)); }
            catch (UnauthorizedAccessException) { Thread.Sleep(250); }
            catch (IOException) { Thread.Sleep(250); }
        }
    }

    private static string OldPath(LauncherContext ctx) => ctx.ExePath + ".old";
}
