using System.Diagnostics;
using System.Text.Json;
using ObroVel.Update;

namespace ObroVel.Tests;

public sealed class InstallationTests : Scratch
{
    /// <summary>
    /// Scratch sets the sandbox variable for every test, so the null-forgiving operator here rests
    /// on that.
    /// </summary>
    private string Sandbox => Installation.Sandbox!;

    private string InstallLauncher(string folder)
    {
        var download = Path.Combine(Dir("downloads"), "ObroVelLauncher");
        File.WriteAllBytes(download, [1, 2, 3]);
        return Installation.Install(folder, download, new SetupInfo(true, true), "1.0.0", 1234);
    }

    [Fact]
    public void InstallCopiesTheLauncherAndMakesShortcutsAndTheUninstallEntry()
    {
        var folder = Path.Combine(Root, "Games", "ObroVel");
        // A log over 2 MB that may be neither deleted nor appended to fails nothing.
        var logs = Dir("logs");
        var log = Path.Combine(logs, "launcher.log");
        // 3 MB is over the 2 MB named above, so Log.Init meets a log it would want to trim or
        // replace.
        File.WriteAllBytes(log, new byte[3 * 1024 * 1024]);
        string exe;
        // The file and its folder are made read-only. The log can then be neither appended to nor
        // deleted.
        Lock(log, true);
        Lock(logs, true);
        // The finally unlocks both even when Install throws, so Dispose can still delete Root.
        try
        {
            Log.Init(log);
            exe = InstallLauncher(folder);
        }
        finally { Lock(logs, false); Lock(log, false); }

        Assert.Equal(Path.Combine(folder, Installation.LauncherExe), exe);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(exe));
        Assert.True(Installation.ReadSetup(folder)!.DesktopShortcut);
        Assert.Equal(exe, Installation.ReadShortcutTarget(Path.Combine(Sandbox, "Desktop", Installation.ShortcutName)));
        Assert.Equal(exe, Installation.ReadShortcutTarget(Path.Combine(Sandbox, "Start Menu", "Programs", Installation.ShortcutName)));
        Assert.True(Installation.HasShortcuts(folder));
        using var entry = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Sandbox, "uninstall-entry.json")));
        Assert.Equal(folder, entry.RootElement.GetProperty("InstallLocation").GetString());
    }

    [Fact]
    public async Task UninstallRemovesWhatWasInstalledKeepsTheUsersFilesAndCountsLeftovers()
    {
        using var server = new TestServer(Dir("server"));
        server.Publish(Build("build", new Dictionary<string, byte[]>
            { [Installation.GameExe] = [1], ["data/a.pck"] = [2], ["locked/b.pck"] = [3] }), "1.0.0");
        var folder = Path.Combine(Root, "ObroVel");
        InstallLauncher(folder);
        var updater = new Updater(folder, server.ManifestUrl);
        await UpdaterTests.InstallAsync(updater);
        File.WriteAllText(Path.Combine(folder, "my-notes.txt"), "mine");
        Directory.CreateDirectory(Installation.GameUserDataDir);
        File.WriteAllText(Path.Combine(Installation.GameUserDataDir, "save.dat"), "save");

        IReadOnlyList<string> leftovers;
        // With its folder locked, b.pck cannot be deleted. It must come back as the only leftover.
        Lock(Path.Combine(folder, "locked"), true);
        try { leftovers = Installation.Uninstall(folder, updater, deleteUserData: true, self: null); }
        finally { Lock(Path.Combine(folder, "locked"), false); }

        // The locked folder stays because b.pck is still in it. my-notes.txt is not part of the
        // build and is kept.
        Assert.Equal([Path.Combine(folder, "locked", "b.pck")], leftovers);
        Assert.Equal(["locked", "my-notes.txt"], Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.EnumerateFiles(Sandbox, "*.lnk", SearchOption.AllDirectories));
        Assert.False(File.Exists(Path.Combine(Sandbox, "uninstall-entry.json")));
        Assert.False(Directory.Exists(Installation.GameUserDataDir));
    }

    /// <summary>Root deletes through any permission, so for root the folder is made immutable instead.</summary>
    private static void Lock(string folder, bool locked)
    {
        // Root deletes through mode bits, and chattr +i needs root. Also called on a single file,
        // the log.
        if (Environment.IsPrivilegedProcess)
            Process.Start("chattr", [locked ? "+i" : "-i", folder])!.WaitForExit();
        else
            File.SetUnixFileMode(folder, locked ? UnixFileMode.UserRead | UnixFileMode.UserExecute
                                                : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public void CheckTargetRefusesBadAndOccupiedFoldersAndAcceptsEmptyNewAndInstalledOnes()
    {
        var file = Path.Combine(Root, "file.txt");
        File.WriteAllText(file, "x");
        var occupied = Dir("occupied");
        File.WriteAllText(Path.Combine(occupied, "other.txt"), "x");
        var launcherOnly = Dir("launcher-only");
        File.WriteAllText(Path.Combine(launcherOnly, Installation.LauncherExe), "x");
        var installed = Dir("installed");
        File.WriteAllText(Path.Combine(installed, Installation.GameExe), "x");
        File.WriteAllText(Path.Combine(installed, "data.pck"), "x");

        // Empty, relative, the filesystem root, and an existing file are all invalid.
        foreach (var bad in new[] { "", "relative/games", "/", file })
            Assert.Equal(TargetProblem.Invalid, Installation.CheckTarget(bad));
        Assert.Equal(TargetProblem.NotEmpty, Installation.CheckTarget(occupied));
        // A folder holding only the launcher, or one holding the game exe, is accepted even though
        // it is not empty.
        foreach (var good in new[] { Dir("empty"), Path.Combine(Root, "new"), launcherOnly, installed })
            Assert.Equal(TargetProblem.None, Installation.CheckTarget(good));
    }

    [Fact]
    public void NormalizePickedFolderAppendsTheGameFolderUnlessItIsThereOrInstalled()
    {
        var games = Dir("Games");
        var installed = Dir("Trains");
        File.WriteAllText(Path.Combine(installed, "obrovel.json"), "{}");

        Assert.Equal(Path.Combine(games, "ObroVel"), Installation.NormalizePickedFolder(games));
        // Quotes and the trailing slash are stripped, and ObroVel is not appended a second time.
        Assert.Equal(Path.Combine(games, "ObroVel"), Installation.NormalizePickedFolder($"\"{games}/ObroVel/\""));
        // obrovel.json marks the folder as an install, so it is kept as picked.
        Assert.Equal(installed, Installation.NormalizePickedFolder(installed + "/"));
    }
}
