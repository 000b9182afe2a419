/*
 * End-to-end tests of Updater against a TestServer: a fresh install, an incremental update, a
 * corrupt object and a refused host. Each runs FetchManifestAsync, then PlanAsync, then
 * ApplyAsync, and checks the files on disk, the installed manifest and the state. InstallAsync
 * runs that same sequence to set up an earlier install before the step under test.
 */
using ObroVel.Update;

namespace ObroVel.Tests;

public sealed class UpdaterTests : Scratch
{
    private static readonly byte[] Game = [0x7f, (byte)'E', (byte)'L', (byte)'F', 1, 2, 3];

    [Fact]
    public async Task FreshInstallWritesTheBuildAndItsRecordsThenIsUpToDate()
    {
        using var server = new TestServer(Dir("server"));
        var build = Build("build", new Dictionary<string, byte[]> { [Installation.GameExe] = Game, ["data/level.pck"] = Random(5000, 1) });
        server.Publish(build, "1.0.0");
        var updater = new Updater(Dir("install"), server.ManifestUrl);

        var target = await updater.FetchManifestAsync(CancellationToken.None);
        var plan = await updater.PlanAsync(target, new Phases(), CancellationToken.None);
        // Both files are new to the empty install folder, so both count as changed.
        Assert.Equal(2, plan.Changed.Count);
        // On a fresh install, ApplyAsync returns false.
        Assert.False(await updater.ApplyAsync(plan, new Phases(), CancellationToken.None));

        Assert.Equal(Game, File.ReadAllBytes(Path.Combine(updater.InstallDir, Installation.GameExe)));
        Assert.Equal(File.ReadAllBytes(Path.Combine(build, "data/level.pck")), File.ReadAllBytes(Path.Combine(updater.InstallDir, "data/level.pck")));
        Assert.Equal("1.0.0", updater.ReadInstalledManifest()!.Version);
        Assert.Equal(2, updater.ReadState()!.Files.Count);
        // The temporary folder under .kl-install is gone once apply finishes.
        Assert.False(Directory.Exists(Path.Combine(updater.InstallDir, ".kl-install", "tmp")));
        // Planning again against the same manifest finds nothing left to do.
        Assert.True((await updater.PlanAsync(target, new Phases(), CancellationToken.None)).UpToDate);
    }

    [Fact]
    public async Task UpdateReusesLocalChunksDeletesDroppedFilesAndReportsPhasesInOrder()
    {
        using var server = new TestServer(Dir("server"));
        // 9 << 20 is 9,437,184 bytes, large enough to split into many chunks.
        var big = Random(9 << 20, 2);
        var build = Build("build", new Dictionary<string, byte[]> { [Installation.GameExe] = Game, ["big.pck"] = big, ["old.txt"] = [1] });
        server.Publish(build, "1.0.0");
        var updater = new Updater(Dir("install"), server.ManifestUrl);
        await InstallAsync(updater);

        // Flipping the byte at offset 4,194,304 changes only the chunks around it.
        big[4 << 20] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(build, "big.pck"), big);
        File.Delete(Path.Combine(build, "old.txt"));
        server.Publish(build, "1.1.0");
        var target = await updater.FetchManifestAsync(CancellationToken.None);
        var plan = await updater.PlanAsync(target, new Phases(), CancellationToken.None);
        var phases = new Phases();
        await updater.ApplyAsync(plan, phases, CancellationToken.None);

        // Reusing the unchanged local chunks must keep the download under half the file (4,718,592
        // bytes) and above zero.
        Assert.InRange(plan.DownloadBytes, 1, big.Length / 2);
        Assert.Equal(["old.txt"], plan.Delete);
        // Planning has its own Phases, so only apply's phases are recorded, in order.
        Assert.Equal(["download", "assemble", "apply"], phases.Seen);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(updater.InstallDir, "big.pck")));
        Assert.False(File.Exists(Path.Combine(updater.InstallDir, "old.txt")));
        Assert.Equal("1.1.0", updater.ReadInstalledManifest()!.Version);
    }

    [Fact]
    public async Task CorruptObjectFailsAsInvalidAndLeavesTheInstalledFiles()
    {
        using var server = new TestServer(Dir("server"));
        var build = Build("build", new Dictionary<string, byte[]> { [Installation.GameExe] = Game });
        server.Publish(build, "1.0.0");
        var updater = new Updater(Dir("install"), server.ManifestUrl);
        await InstallAsync(updater);

        // A three-byte file gives one file with one chunk, which the Single calls below rely on.
        File.WriteAllBytes(Path.Combine(build, Installation.GameExe), [9, 9, 9]);
        var manifest = server.Publish(build, "1.1.0");
        var chunk = manifest.Files.Single().Chunks.Single();
        // The served object is replaced with other bytes, so its content no longer matches the
        // manifest's hash.
        File.WriteAllBytes(Path.Combine(server.Folder, UpdateManifest.ObjectPath(chunk.Sha256)), [0x78, 0x9c, 1, 2, 3]);

        var plan = await updater.PlanAsync(await updater.FetchManifestAsync(CancellationToken.None), new Phases(), CancellationToken.None);
        var e = await Assert.ThrowsAsync<UpdateException>(() => updater.ApplyAsync(plan, new Phases(), CancellationToken.None));
        Assert.Equal(UpdateError.Invalid, e.Error);
        // The failed apply leaves the old file and the 1.0.0 manifest in place.
        Assert.Equal(Game, File.ReadAllBytes(Path.Combine(updater.InstallDir, Installation.GameExe)));
        Assert.Equal("1.0.0", updater.ReadInstalledManifest()!.Version);
    }

    [Fact]
    public async Task ManifestUrlOffTheLockedHostIsRefused()
    {
        // The host begins with the locked host's name but is a different host, so the fetch is
        // refused as Invalid.
        var updater = new Updater(Dir("install"), new Uri("https://obrovel.example.evil.example/download/client/manifest.json"));
        var e = await Assert.ThrowsAsync<UpdateException>(() => updater.FetchManifestAsync(CancellationToken.None));
        Assert.Equal(UpdateError.Invalid, e.Error);
    }

    internal static async Task InstallAsync(Updater updater)
    {
        var plan = await updater.PlanAsync(await updater.FetchManifestAsync(CancellationToken.None), new Phases(), CancellationToken.None);
        await updater.ApplyAsync(plan, new Phases(), CancellationToken.None);
    }
}
