using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace ObroVel.Update;

/// <summary>
/// Everything about the installed copy on disk: where it lives, what belongs to it, whether a
/// folder is safe to install into, and how it shows up in Windows (shortcuts + Apps &amp; Features).
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class Installation
{
    public const string AppName = "ObroVel";
    public const string Publisher = "ObroVel";
    public const string LauncherExe = "ObroVelLauncher.exe";
    public const string GameExe = "ObroVel.exe";
    public const string ShortcutName = "ObroVel.lnk";
    public const string UninstallArg = "--uninstall";

    /// <summary>The setup choices live next to the installed manifest, in the install itself.</summary>
    private const string SetupFileName = "setup.json";

    private static readonly JsonSerializerOptions SetupJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>Where install/uninstall manage OS integration. When set, a scratch directory stands in
    /// for the real computer: in a Debug build, the folder OBROVEL_SANDBOX names; a release always
    /// uses the real computer.</summary>
    public static string? Sandbox => UpdateConfig.DebugBuild ? Environment.GetEnvironmentVariable("OBROVEL_SANDBOX") : null;

    /// <summary>Windows' own per-user "choose a folder" default — the same place installers use.</summary>
    public static string DefaultInstallDir =>
        Path.Combine(Sandbox ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    public static string DesktopDir => Sandbox is { } s
        ? Path.Combine(s, "Desktop")
        : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    public static string StartMenuDir => Sandbox is { } s
        ? Path.Combine(s, "Start Menu", "Programs")
        : Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    /// <summary>The game's user data (settings, stations, saves) — where "delete user data" looks:
    /// Godot's app_userdata folder for the game under Roaming.</summary>
    public static string GameUserDataDir => Path.Combine(
        Sandbox is { } s ? Path.Combine(s, "Roaming") : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Godot", "app_userdata", AppName);

    /// <summary>The test-only registry substitute, used while sandboxed.</summary>
    private static string? SandboxRegistryFile => Sandbox is { } s
        ? Path.Combine(s, "uninstall-entry.json")
        : null;

    public static string StateDir(string dir) => Path.Combine(dir, PathRules.StateDirName);

    /// <summary>True once something has been installed in <paramref name="dir"/> — the game writes the
    /// manifest, we write setup.json. Either counts, so an install whose manifest fetch failed still
    /// shows up to upgrade or uninstall.</summary>
    public static bool IsInstalled(string dir) =>
        File.Exists(Path.Combine(StateDir(dir), "installed.json")) ||
        File.Exists(Path.Combine(StateDir(dir), SetupFileName)) ||
        File.Exists(Path.Combine(dir, UpdateManifest.FileName)) ||
        File.Exists(Path.Combine(dir, GameExe));

    /// <summary>
    /// Turns whatever the user typed into the folder the game goes in. Picking a folder means "put the
    /// game in here" but most people mean "install into that"; if the pick is neither our leaf nor an
    /// existing install, the leaf is appended so the game lands in a ObroVel folder rather than
    /// being scattered into a Desktop or home folder. Installing over a game that already has its own
    /// folder keeps that folder. A drive root keeps its separator.
    /// </summary>
    public static string NormalizePickedFolder(string picked)
    {
        // Quotes are stripped because a path pasted from Explorer's "Copy as path" arrives wrapped
        // in them. Trimming the trailing separator lets GetFileName see the last folder:
        // "D:\Games\ObroVel\" gives "ObroVel", not an empty string.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked.Trim().Trim('"')));
        // A bare "D:" on its own means the current directory on that drive, so the separator is
        // put back. That way a root stays "D:\".
        if (full.Length == 2 && full[1] == ':') full += Path.DirectorySeparatorChar;
        // Appending only when the folder is neither our leaf nor an existing install makes this
        // idempotent. Normalizing "C:\Users\me\Desktop" gives "...\Desktop\ObroVel", and
        // normalizing that again returns it unchanged.
        return string.Equals(Path.GetFileName(full), AppName, StringComparison.OrdinalIgnoreCase) || IsInstalled(full)
            ? full
            : Path.Combine(full, AppName);
    }

    /// <summary>
    /// What stands between you and installing at <paramref name="dir"/>. The one thing worth refusing,
    /// besides an invalid path, a drive root or a system folder, is a folder that already holds
    /// something other than the launcher and is not an install of the game. An installed copy of the
    /// game is fine — that's an upgrade.
    /// </summary>
    public static TargetProblem CheckTarget(string dir)
    {
        // IsPathFullyQualified rejects relative and drive-relative input such as "games" or
        // "C:games". Without this, GetFullPath below would resolve them against the current
        // directory.
        if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir) || dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return TargetProblem.Invalid;
        string full, root;
        try { full = Path.GetFullPath(dir); root = Path.GetPathRoot(full) ?? ""; }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return TargetProblem.Invalid; }
        // The comparison is made with trailing separators trimmed, so "C:\" and "C:" both count as
        // the root. This check runs before the system-folder check and reports Invalid rather than
        // ProgramFiles.
        if (root.Length > 0 && string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
            return TargetProblem.Invalid;                                       // a drive root
        // GetFolderPath returns an empty string for a folder that does not exist on this machine,
        // such as ProgramFilesX86 on a 32-bit system. The Length check then skips it; otherwise
        // IsWithin would be asked about an empty folder.
        foreach (var prog in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            var p = Environment.GetFolderPath(prog);
            if (p.Length > 0 && IsWithin(full, p)) return TargetProblem.ProgramFiles;
        }
        // This is checked after the system-folder test, so a file inside Program Files still
        // reports ProgramFiles.
        if (File.Exists(full)) return TargetProblem.Invalid;                    // a file where a folder should be
        // A folder holding only the launcher is accepted, because the launcher may already be
        // running from the spot it is about to install into. A missing folder counts as empty.
        if (Directory.Exists(full) && !IsInstalled(full) &&
            Directory.EnumerateFileSystemEntries(full).Any(e =>
                !string.Equals(Path.GetFileName(e), LauncherExe, StringComparison.OrdinalIgnoreCase)))
            return TargetProblem.NotEmpty;
        return TargetProblem.None;
    }

    /// <summary>Case-insensitive "is <paramref name="path"/> inside <paramref name="folder"/>" on Windows.</summary>
    public static bool IsWithin(string path, string folder) =>
        (Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar)
            .StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);

    /// <summary>Bytes one copy of this build occupies — every file, not deduplicated chunk storage. The
    /// unit the free-space warning compares against.</summary>
    public static long InstallBytes(UpdateManifest m) =>
        m.Files.Sum(f => f.Size);

    /// <summary>Bytes a fresh install needs: the whole build (every file), the stored size of every
    /// distinct chunk, and a margin for the shortcut and uninstall entry we write afterwards.</summary>
    public static long NeededBytes(UpdateManifest m) =>
        InstallBytes(m) +
        m.AllChunks.DistinctBy(c => c.Sha256).Sum(c => c.Stored) +
        64L * 1024 * 1024;

    /// <summary>
    /// Returns null when the path or the drive cannot be queried, for instance a bad path or a
    /// drive that is not ready. A UNC path still has a root, so DriveInfo is asked about it too.
    /// </summary>
    public static long? FreeBytes(string dir)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            return root is { Length: > 0 } ? new DriveInfo(root).AvailableFreeSpace : null;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>The choices the user made at install time; written to setup.json inside the install so
    /// re-running the launcher reads back where things go.</summary>
    public static SetupInfo? ReadSetup(string dir)
    {
        var f = Path.Combine(StateDir(dir), SetupFileName);
        // A missing, corrupt or unreadable file yields null rather than an exception, so the
        // caller treats the folder as having no saved choices.
        try { return File.Exists(f) ? JsonSerializer.Deserialize<SetupInfo>(File.ReadAllBytes(f), SetupJson) : null; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    public static void WriteSetup(string dir, SetupInfo info)
    {
        Directory.CreateDirectory(StateDir(dir));
        File.WriteAllBytes(Path.Combine(StateDir(dir), SetupFileName), JsonSerializer.SerializeToUtf8Bytes(info, SetupJson));
    }

    /// <summary>
    /// Install the launcher into <paramref name="dir"/> and wire up Windows. Order is deliberate: files,
    /// then the setup record, then shortcuts, then the uninstall entry last — the entry is what makes it
    /// real in Apps &amp; Features, so a failure before it leaves nothing half-registered.
    /// </summary>
    public static string Install(string dir, string sourceExe, SetupInfo options, string version, long installBytes)
    {
        // The path is made absolute first, because the registry's InstallLocation and the shortcut
        // targets must not depend on the current directory.
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, LauncherExe);
        // When the launcher is already running from its install spot, copying would overwrite the
        // running file, so the copy is skipped.
        if (!string.Equals(Path.GetFullPath(sourceExe), exe, StringComparison.OrdinalIgnoreCase))
        {
            // The launcher is copied to a temporary name and then moved over the target. This way
            // a partly copied launcher is never left under the real name.
            var tmp = exe + ".tmp";
            File.Copy(sourceExe, tmp, overwrite: true);
            File.Move(tmp, exe, overwrite: true);
        }
        // A with-expression is used so the caller's options record keeps no install time. The "O"
        // format is round-trippable ISO 8601 in UTC.
        WriteSetup(dir, options with { InstalledUtc = DateTime.UtcNow.ToString("O") });
        CreateShortcuts(dir, options.DesktopShortcut, options.StartMenu);
        RegisterUninstall(dir, version, installBytes);
        Log.Info($"installed launcher to {dir} (desktop={options.DesktopShortcut}, startmenu={options.StartMenu})");
        return exe;
    }

    /// <summary>Create the chosen shortcuts — also how the options page applies a change. Other
    /// shortcuts are never touched.</summary>
    public static void CreateShortcuts(string dir, bool desktop, bool startMenu)
    {
        var exe = Path.Combine(dir, LauncherExe);
        if (desktop) CreateShortcut(Path.Combine(DesktopDir, ShortcutName), exe, dir, AppName);
        if (startMenu) CreateShortcut(Path.Combine(StartMenuDir, ShortcutName), exe, dir, AppName);
    }

    /// <summary>True when any shortcut we manage points into <paramref name="dir"/>. A shortcut with no
    /// readable target doesn't count: re-running the installer must be able to restore links that got
    /// broken, not assume they still work.</summary>
    public static bool HasShortcuts(string dir)
    {
        // Only the two fixed shortcut names are checked. A shortcut whose target cannot be read
        // makes this return false, so the caller recreates it.
        foreach (var lnk in new[] { Path.Combine(DesktopDir, ShortcutName), Path.Combine(StartMenuDir, ShortcutName) })
            if (File.Exists(lnk) && ReadShortcutTarget(lnk) is { } target && IsWithin(target, dir)) return true;
        return false;
    }

    public static void CreateShortcut(string lnkPath, string target, string workingDir, string description)
    {
        // CreateDirectory is called because the Start Menu Programs folder may not exist yet, and
        // saving a shortcut into a missing folder fails.
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetWorkingDirectory(workingDir);
            link.SetDescription(description);
            // Icon index 0 of the launcher itself is used, matching DisplayIcon in the uninstall
            // entry.
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnkPath, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    public static string? ReadShortcutTarget(string lnkPath)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnkPath, 0);
            // This is the raw-path flag: it returns the stored target without expanding
            // environment variables or resolving the link. No file-system search is made, even for
            // a link that is broken.
            const int slgpRawpath = 4;
            var sb = new System.Text.StringBuilder(1024);
            // A COMException from Load or GetPath, such as a corrupt .lnk, makes this return null.
            link.GetPath(sb, sb.Capacity, 0, slgpRawpath);
            return sb.Length > 0 ? sb.ToString() : null;
        }
        catch (COMException) { return null; }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    /// <summary>The Apps &amp; Features entry (HKCU → no UAC).</summary>
    public static IReadOnlyDictionary<string, object> UninstallEntry(string dir, string version, long installBytes)
    {
        var exe = Path.Combine(dir, LauncherExe);
        return new Dictionary<string, object>
        {
            ["DisplayName"] = AppName,
            ["DisplayIcon"] = exe + ",0",
            ["DisplayVersion"] = version,
            ["InstallLocation"] = dir,
            ["Publisher"] = Publisher,
            ["URLInfoAbout"] = "https://obrovel.example",
            ["UninstallString"] = "\"" + exe + "\" " + UninstallArg,
            ["InstallDate"] = DateTime.Now.ToString("yyyyMMdd"),
            ["EstimatedSize"] = (int)Math.Min(int.MaxValue, installBytes / 1024), // KB; DWORD
            ["NoModify"] = 1,
            ["NoRepair"] = 1,
        };
    }

    /// <summary>
    /// Rewrite the uninstall entry with the given version and install size, but only when the entry
    /// points at this install. Failures are logged, never thrown.
    /// </summary>
    public static void RefreshUninstallEntry(string dir, string version, long installBytes)
    {
        // Only the registry and serialization failures in the filter are swallowed. Any other
        // exception still propagates.
        try { if (RegisteredFor(dir)) RegisterUninstall(dir, version, installBytes); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or JsonException)
        { Log.Warn("uninstall entry not refreshed: " + e.Message); }
    }

    /// <summary>The entry only counts as ours when it points at this folder — a different product may
    /// share the key name.</summary>
    private static bool RegisteredFor(string dir)
    {
        var registered = RegisteredLocation();
        return registered is not null &&
               string.Equals(Path.TrimEndingDirectorySeparator(registered),
                             Path.TrimEndingDirectorySeparator(dir), StringComparison.OrdinalIgnoreCase);
    }

    private static void Unregister(string dir)
    {
        if (!RegisteredFor(dir))
            return;
        // The entry is removed only when it points at this folder, so uninstalling one copy never
        // removes another copy's registration.
        if (SandboxRegistryFile is { } file) File.Delete(file);
        else Registry.CurrentUser.DeleteSubKeyTree(UninstallSubKey, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Every file Updater installed under <paramref name="dir"/>, as full paths — manifest files plus
    /// the files recorded in the install state, and the launcher itself.
    /// </summary>
    public static IReadOnlyList<string> InstalledFiles(string dir, Updater updater)
    {
        var rels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifest = updater.ReadInstalledManifest();
        if (manifest is not null)
            foreach (var f in manifest.Files) rels.Add(f.Path);
        var state = updater.ReadState();
        if (state is not null)
            foreach (var f in state.Files) rels.Add(f.Path);
        rels.Add(LauncherExe);
        // Paths that fail PathRules.IsValid are dropped before resolving, so a bad record in the
        // manifest or state cannot delete something outside the install. The launcher is always
        // included, even when neither record exists.
        return [.. rels.Where(PathRules.IsValid).Select(r => PathRules.Resolve(dir, r))];
    }

    /// <summary>
    /// Remove what we installed (never the user's own folder contents); anything that could not be
    /// removed is returned as a leftover. Directories we created go too, but only if empty at the end.
    /// </summary>
    public static IReadOnlyList<string> Uninstall(string dir, Updater updater, bool deleteUserData, string? self)
    {
        dir = Path.GetFullPath(dir);
        var failed = new List<string>();
        void Attempt(string what, Action a)
        { try { a(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or JsonException)
            { Log.Warn($"uninstall: {what}: {e.Message}"); failed.Add(what); } }

        // The file list is read once, before StateDir is deleted, because the manifest and state
        // it comes from live there. It is then reused for directory cleanup.
        var files = InstalledFiles(dir, updater);
        foreach (var file in files)
        {
            // The running exe cannot be deleted while it runs, so it is skipped here and left to
            // ScheduleSelfDelete.
            if (self is not null && string.Equals(file, self, StringComparison.OrdinalIgnoreCase)) continue; // the running copy goes last
            if (File.Exists(file)) Attempt(file, () => File.Delete(file));
            // The ".old" copy is also removed for each file, since it is left beside a file
            // replaced while in use.
            if (File.Exists(file + ".old")) Attempt(file + ".old", () => File.Delete(file + ".old"));
        }
        var manifest = Path.Combine(dir, UpdateManifest.FileName);
        if (File.Exists(manifest)) Attempt(manifest, () => File.Delete(manifest));
        if (Directory.Exists(StateDir(dir))) Attempt(StateDir(dir), () => Directory.Delete(StateDir(dir), true));

        // Directories we created, deepest first — only ever removed while empty, so the user's own
        // files in a shared folder survive untouched.
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This walks up from each file's folder, stopping before dir itself, and collects every
        // folder it passes under the install.
        foreach (var file in files)
            for (var p = Path.GetDirectoryName(file); p != null && IsWithin(p, dir) && !string.Equals(Path.TrimEndingDirectorySeparator(p), Path.TrimEndingDirectorySeparator(dir), StringComparison.OrdinalIgnoreCase); p = Path.GetDirectoryName(p))
                dirs.Add(p);
        // The longest paths are handled first, so children go before their parents. A parent then
        // becomes empty in time to be removed in the same pass.
        foreach (var sub in dirs.OrderByDescending(d => d.Length))
            if (Directory.Exists(sub) && !Directory.EnumerateFileSystemEntries(sub).Any())
                Attempt(sub, () => Directory.Delete(sub));

        foreach (var lnk in new[] { Path.Combine(DesktopDir, ShortcutName), Path.Combine(StartMenuDir, ShortcutName) })
            if (File.Exists(lnk) && (ReadShortcutTarget(lnk) is not { } target || IsWithin(target, dir)))
                Attempt(lnk, () => File.Delete(lnk));

        // The uninstall entry is removed after the files, so a failed uninstall still shows in
        // Apps & Features and can be retried.
        Attempt("uninstall entry", () => Unregister(dir));

        if (deleteUserData && Directory.Exists(GameUserDataDir))
            Attempt(GameUserDataDir, () => Directory.Delete(GameUserDataDir, true));
        // The install folder itself is removed only when empty, so the user's own files keep it in
        // place.
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            Attempt(dir, () => Directory.Delete(dir));
        Log.Info($"uninstalled {dir} ({failed.Count} leftovers, userdata={deleteUserData})");
        return failed;
    }

    /// <summary>
    /// Ask cmd to remove our own exe and whatever is left of the folder a few seconds from now — we
    /// cannot delete a running exe ourselves.
    /// </summary>
    public static void ScheduleSelfDelete(string exe, string dir)
    {
        // The ping waits about two seconds so this process can exit and release its exe. rmdir
        // without /s removes the folder only if it is empty.
        var args = $"/d /c ping -n 3 127.0.0.1 >nul & del /f /q \"{exe}\" & del /f /q \"{exe}.old\" & rmdir \"{dir}\"";
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), args)
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() };
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    public const string UninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObroVel";

    private static string? RegisteredLocation()
    {
        if (SandboxRegistryFile is { } file)
        {
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
            return doc.RootElement.TryGetProperty("InstallLocation", out var l)
                ? l.GetString()
                : null;
        }
        using var key = Registry.CurrentUser.OpenSubKey(UninstallSubKey);
        return key?.GetValue("InstallLocation") as string;
    }

    /// <summary>Writes the uninstall entry under HKCU, or to the sandbox file while sandboxed.</summary>
    public static void RegisterUninstall(string dir, string version, long installBytes)
    {
        var entry = UninstallEntry(dir, version, installBytes);
        if (SandboxRegistryFile is { } file)                 // test double — mirrors HKCU, same values
        {
            File.WriteAllText(file, JsonSerializer.Serialize(entry, SetupJson));
            return;
        }
        using var key = Registry.CurrentUser.CreateSubKey(UninstallSubKey, writable: true);
        // Each value's registry kind follows its CLR type: int is written as a DWORD and
        // everything else as a string.
        foreach (var (name, value) in entry)
            key.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    /// <summary>
    /// The members must stay in the IShellLinkW vtable order, since COM calls them by slot
    /// position, not by name.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cch, nint pfd, int fFlags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(nint hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
