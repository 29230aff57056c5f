/*
 * Pins down the pure core rules with literal inputs and exact outputs. DrivePaths splits,
 * normalizes and re-roots paths so stored entries follow the stick to another letter.
 * HelperRegistry matches sticks by volume serial and token. UpdateCheck reads a feed and decides
 * whether it makes an offer.
 */
using NeoLaunch.Core;

namespace NeoLaunch.Tests;

public sealed class DrivePathsTests
{
    /// <summary>
    /// A drive-relative "d:foo" still yields the upper-cased drive root. UNC paths yield server and
    /// share with a trailing backslash. Extended-length and relative paths have no root.
    /// </summary>
    [Theory]
    [InlineData("d:foo", @"D:\")]
    [InlineData(@"\\server\share\Apps\x.exe", @"\\server\share\")]
    [InlineData(@"\\?\C:\x.exe", null)]
    [InlineData(@"Apps\x.exe", null)]
    public void GetRoot(string path, string? root) => Assert.Equal(root, DrivePaths.GetRoot(path));

    /// <summary>
    /// "." vanishes and ".." drops the previous segment. ".." cannot climb above a drive root but
    /// is kept at the start of a relative path.
    /// </summary>
    [Theory]
    [InlineData(@"C:\a\.\b\..\c", @"C:\a\c")]
    [InlineData(@"C:\..\a", @"C:\a")]
    [InlineData(@"..\a\.", @"..\a")]
    [InlineData("d:foo", @"D:\foo")]
    public void Normalize(string path, string normalized) => Assert.Equal(normalized, DrivePaths.Normalize(path));

    [Fact]
    public void StoredPathsFollowTheLauncherToAnotherLetter()
    {
        // The drive is dropped only when the path lies on the launcher's root, compared regardless
        // of case. Paths on other drives stay absolute.
        Assert.Equal(@"\Apps\x.exe", DrivePaths.ToStored(@"E:\Apps\x.exe", @"e:\"));
        Assert.Equal(@"C:\Tools\x.exe", DrivePaths.ToStored(@"C:\Tools\x.exe", @"E:\"));
        // A leading backslash takes the drive of the given folder. {ROOT} and {LAUNCHER} expand to
        // the given root and launcher folder, and absolute paths pass through unchanged.
        Assert.Equal(@"F:\Apps\x.exe", DrivePaths.Resolve(@"\Apps\x.exe", @"F:\NeoLaunch"));
        Assert.Equal(@"F:\Apps\x.exe", DrivePaths.Resolve(@"{ROOT}\Apps\x.exe", @"F:\"));
        Assert.Equal(@"F:\NeoLaunch\x.exe", DrivePaths.Resolve(@"{LAUNCHER}\x.exe", @"F:\", @"F:\NeoLaunch\"));
        Assert.Equal(@"C:\Tools\x.exe", DrivePaths.Resolve(@"C:\Tools\x.exe", @"F:\"));
    }

    [Fact]
    public void IsPortable()
    {
        Assert.True(DrivePaths.IsPortable(@"{ROOT}\x.exe"));
        Assert.True(DrivePaths.IsPortable(@"\Apps\x.exe"));
        Assert.False(DrivePaths.IsPortable(@"C:\Apps\x.exe"));
    }

    [Fact]
    public void DirectoryAndFileNameAtTheRoot()
    {
        Assert.Equal(@"C:\", DrivePaths.GetDirectory(@"C:\x.exe"));
        Assert.Equal(@"C:\Apps", DrivePaths.GetDirectory(@"C:\Apps\x.exe"));
        Assert.Equal("x.exe", DrivePaths.GetFileName(@"C:\x.exe"));
    }
}

public sealed class HelperRegistryTests
{
    /// <summary>
    /// Two entries sharing serial 7 show that the serial alone never picks a stick.
    /// </summary>
    private static HelperRegistry TwoSticksOneSerial() => new()
    {
        Sticks =
        {
            new RegisteredStick { VolumeSerial = 7, Token = "a", ExeRelative = "a.exe" },
            new RegisteredStick { VolumeSerial = 7, Token = "b", ExeRelative = "b.exe" },
        },
    };

    [Fact]
    public void FindNeedsSerialAndToken()
    {
        var registry = TwoSticksOneSerial();
        Assert.Equal("b.exe", registry.Find(7, "b")?.ExeRelative);
        Assert.Null(registry.Find(8, "b"));
        Assert.Null(registry.Find(7, "B"));
        Assert.Equal(new[] { "a", "b" }, registry.CandidatesFor(7).Select(s => s.Token));
        Assert.Empty(registry.CandidatesFor(8));
    }

    [Fact]
    public void UpsertReplacesByTokenAndRemoveDeletes()
    {
        var registry = TwoSticksOneSerial();
        registry.Upsert(new RegisteredStick { VolumeSerial = 9, Token = "a", ExeRelative = "new.exe" });
        // The match is by token even though the serial changed. The old entry goes and the new one
        // is appended, so the order becomes b, a.
        Assert.Equal(new[] { "b", "a" }, registry.Sticks.Select(s => s.Token));
        Assert.Equal("new.exe", registry.Find(9, "a")?.ExeRelative);

        Assert.True(registry.Remove("a"));
        Assert.False(registry.Remove("a"));
        Assert.False(registry.Contains("a"));
    }
}

public sealed class UpdateCheckTests
{
    private const string Sha = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

    private static string Feed(string version, string commit, string url = "https://example.test/NeoLaunch.exe", string sha = Sha) =>
        $$"""
        { "programs": [ { "name": "neolaunch", "version": "{{version}}", "commit": "{{commit}}",
          "files": { "exe": { "sha256": "{{sha}}", "size": 44960854, "url": "{{url}}" } } } ] }
        """;

    [Fact]
    public void HigherVersionGivesAnOffer()
    {
        var offer = UpdateCheck.Evaluate(Feed("1.1.0", "abcdef1234"), "1.0.3+9dc5491");
        Assert.NotNull(offer);
        Assert.Equal("https://example.test/NeoLaunch.exe", offer.DownloadUrl);
        Assert.Equal(Sha.ToLowerInvariant(), offer.Sha256);
        Assert.Equal(44960854, offer.Size);
        Assert.Equal("1.1.0", offer.Label);
    }

    /// <summary>
    /// At equal versions a different commit still makes an offer, labeled with the feed commit's
    /// first seven characters. A ".2" suffix against the installed ".1" of the same commit gets the
    /// "neue Icons" label instead.
    /// </summary>
    [Theory]
    [InlineData("1234567abc", "1.0.3 (1234567)")]
    [InlineData("9dc5491.2", "1.0.3 (9dc5491, neue Icons)")]
    public void SameVersionWithAnotherCommitShowsTheCommit(string commit, string label) =>
        Assert.Equal(label, UpdateCheck.Evaluate(Feed("1.0.3", commit), "1.0.3+9dc5491.1")?.Label);

    /// <summary>
    /// No offer for an older version, for the same version whose commit starts with the installed
    /// one, for a plain-http download, or for a hash too short for SHA-256.
    /// </summary>
    [Theory]
    [InlineData("1.0.2", "abcdef1234", "https://example.test/NeoLaunch.exe", Sha)]
    [InlineData("1.0.3", "9dc5491abc", "https://example.test/NeoLaunch.exe", Sha)]
    [InlineData("1.1.0", "abcdef1234", "http://example.test/NeoLaunch.exe", Sha)]
    [InlineData("1.1.0", "abcdef1234", "https://example.test/NeoLaunch.exe", "abcdef")]
    public void NoOffer(string version, string commit, string url, string sha) =>
        Assert.Null(UpdateCheck.Evaluate(Feed(version, commit, url, sha), "1.0.3+9dc5491"));

    [Fact]
    public void ProgramsAsAnObject()
    {
        // "programs" may also be an object keyed by name, and "size" may be absent.
        const string feed = """{ "programs": { "NeoLaunch": { "version": "2.0", "commit": "x",""" +
            """ "files": { "exe": { "sha256": "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", "url": "https://example.test/n.exe" } } } } }""";
        Assert.Equal("2.0", UpdateCheck.Evaluate(feed, "1.0.3")?.Version);
    }

    [Fact]
    public void CompareVersions()
    {
        // Missing version parts count as zero, and a release ranks above its prerelease.
        Assert.Equal(0, UpdateCheck.CompareVersions("1.2", "1.2.0"));
        Assert.True(UpdateCheck.CompareVersions("1.2.0", "1.2.0-beta") > 0);
    }
}
