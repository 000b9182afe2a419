/*
 * Exercises the update library's validation rules directly, with no server or install folder. It
 * covers which relative paths are accepted and how they resolve under a root, and which manifest
 * URLs pass the host check. It also covers how manifest JSON is accepted or rejected, and whether
 * FastCdc chunking stays within its size bounds and realigns after an insertion. Two helpers write
 * manifest JSON text, so each rejected case differs from the accepted one in a single field.
 */
using System.Text;
using ObroVel.Update;

namespace ObroVel.Tests;

/// <summary>The library's rules that every update rests on.</summary>
public sealed class RuleTests
{
    [Fact]
    public void PathRulesAcceptPlainRelativePathsOnly()
    {
        Assert.True(PathRules.IsValid("data/level.pck"));
        // The rejected set covers empty, absolute, parent and dot segments, empty segments,
        // backslashes, colons, segments ending in a dot or a space, and the .kl-install folder in
        // either case. Passing bad as the message names the failing case.
        foreach (var bad in new[] { "", "/etc/passwd", "../x", "a/./b", "a//b", "a\\b", "C:x", "a:stream", "a./b", "a /b", ".kl-install/x", ".KL-INSTALL" })
            Assert.False(PathRules.IsValid(bad), bad);
        // A path that climbs out of the root throws rather than returning a path outside it.
        Assert.Throws<InvalidDataException>(() => PathRules.Resolve("/games/obrovel", "../evil"));
        // The expected value goes through Path.GetFullPath, so Resolve returns the full normalized
        // form.
        Assert.Equal(Path.GetFullPath("/games/obrovel/data/a.pck"), PathRules.Resolve("/games/obrovel", "data/a.pck"));
    }

    [Fact]
    public void OnlyTheLockedHostOverTlsOrAnAllowedLoopbackIsAccepted()
    {
        // The release URL must pass even without the loopback allowance.
        UpdateConfig.RequireAllowedUrl(new Uri(UpdateConfig.ReleaseManifestUrl), allowLoopback: false);
        UpdateConfig.RequireAllowedUrl(new Uri("http://127.0.0.1:8080/manifest.json"), allowLoopback: true);
        // Plain http, a non-default port and user info are each refused even with loopback
        // allowed; loopback itself is refused when not allowed.
        foreach (var (url, loopback) in new[] { ("http://obrovel.example/m.json", true), ("https://obrovel.example:8443/m.json", true),
                                                ("https://user@obrovel.example/m.json", true), ("http://127.0.0.1/m.json", false) })
            Assert.Equal(UpdateError.Invalid, Assert.Throws<UpdateException>(() => UpdateConfig.RequireAllowedUrl(new Uri(url), loopback)).Error);
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, and only the doubled braces are
    /// holes.
    /// </summary>
    private static string Manifest(string files, string launch = "ObroVel.exe", string product = UpdateManifest.ProductName, string version = "1.0.0") =>
        $$"""{"schema":1,"product":"{{product}}","channel":"live","version":"{{version}}","launch":"{{launch}}","files":[{{files}}]}""";

    /// <summary>
    /// Every hash is 64 repeated letters, and the good case shows Parse accepts them. Stored is
    /// always set equal to size.
    /// </summary>
    private static string File(string path, long size, params int[] chunks) =>
        $$"""{"path":"{{path}}","size":{{size}},"sha256":"{{new string('a', 64)}}","chunks":[{{string.Join(",", chunks.Select(c => $$"""{"sha256":"{{new string('b', 64)}}","size":{{c}},"stored":{{c}}}"""))}}]}""";

    [Fact]
    public void ManifestParseAcceptsAWholeBuildAndRejectsAnythingOff()
    {
        // A size of 8 equals the chunk sizes 3 + 5; the 9 case below is rejected because its sum
        // disagrees.
        var good = Manifest(File("ObroVel.exe", 8, 3, 5));
        // The parse still succeeds with three extra bytes prepended to the JSON.
        Assert.Equal(8, UpdateManifest.Parse([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(good)]).Files.Single().Size);

        foreach (var bad in new[]
        {
            "not json", "null",
            Manifest(File("ObroVel.exe", 8, 3, 5), product: "other-product"),
            Manifest(File("ObroVel.exe", 8, 3, 5), version: "1.0/../x"),
            Manifest(File("ObroVel.exe", 9, 3, 5)),
            Manifest(File("ObroVel.exe", 8, 3, 5), launch: "missing.exe"),
            Manifest(File("ObroVel.exe", 8, 3, 5) + "," + File("obrovel.EXE", 1, 1)),
            Manifest(File("../ObroVel.exe", 8, 3, 5), launch: "../ObroVel.exe"),
            Manifest(""),
        })
            Assert.Equal(UpdateError.Invalid, Assert.Throws<UpdateException>(() => UpdateManifest.Parse(Encoding.UTF8.GetBytes(bad))).Error);
    }

    [Fact]
    public void FastCdcCutsWithinBoundsAndRealignsAfterAnInsertion()
    {
        var p = ChunkingParameters.Default;
        // Six times MaxSize with seed 7 gives the same data on every run and several full chunks
        // to compare.
        var data = new byte[6 * p.MaxSize];
        new Random(7).NextBytes(data);
        var before = FastCdc.ChunkSpans(new MemoryStream(data), p);
        // One byte is inserted at offset 100. Only the first chunk may change, and later cut
        // points should shift with the data.
        var after = FastCdc.ChunkSpans(new MemoryStream([.. data[..100], 42, .. data[100..]]), p);

        // Lengths are summed as long so the total can't overflow.
        Assert.Equal(data.Length, before.Sum(c => (long)c.Length));
        // The last chunk is skipped because it ends wherever the data ends and may be shorter than
        // MinSize.
        Assert.All(before.SkipLast(1), c => Assert.InRange(c.Length, p.MinSize + 1, p.MaxSize));
        Assert.NotEqual(before[0].Sha256, after[0].Sha256);
        Assert.Equal(before.Skip(1).Select(c => c.Sha256), after.Skip(1).Select(c => c.Sha256));
    }
}
