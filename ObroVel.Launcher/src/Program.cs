using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using ObroVel.Update;

namespace ObroVel.Launcher;

static class Program {
    static Mutex? _single;
    public static LauncherMode Mode { get; private set; }

    [STAThread]
    public static int Main(string[] args) {
        var installDir = UpdateConfig.InstallDir;
        Mode = args.Any(a => string.Equals(a, Installation.UninstallArg, StringComparison.OrdinalIgnoreCase)) ? LauncherMode.Uninstall
             : Installation.IsInstalled(installDir) ? LauncherMode.Play
             : LauncherMode.Setup;
        // The install directory gets the log only when an install already exists; otherwise it
        // goes to the temp folder, because the directory may not exist yet.
        Log.Init(Mode == LauncherMode.Play ? Path.Combine(installDir, PathRules.StateDirName, "launcher.log")
                                           : Path.Combine(Path.GetTempPath(), "ObroVel-launcher.log"));
        Log.Info($"launcher {Version} starting in {installDir} ({Mode})");

        bool restarted = args.Contains("--updated");
        _single = new Mutex(false, @"Local\ZentaVan");
        bool owner;
        // A launcher restarted after an update waits up to 15 seconds for the old process to
        // release the mutex; a normal start does not wait and exits if another instance holds it.
        try { owner = _single.WaitOne(restarted ? 15_000 : 0); }
        catch (AbandonedMutexException) { owner = true; }
        // Returns 0 with no UI, so a second launch quietly ends and leaves the running window
        // alone.
        if (!owner) { _single.Dispose(); _single = null; return 0; }

        if (Mode == LauncherMode.Play)
            CleanupPreviousBinary(attempts: restarted ? 40 : 1, Path.Combine(installDir, PathRules.StateDirName, "tmp"), cleanTemp: restarted);

        var exit = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        ReleaseSingleInstance();
        AfterExit?.Invoke();
        return exit;
    }

    /// <summary>Exposed so the launcher can let go of the mutex before starting the next release.</summary>
    public static void ReleaseSingleInstance() {
        // Safe to call twice, since the restart path releases the mutex early and Main releases it
        // again on exit.
        if (_single == null) return;
        _single.ReleaseMutex();
        _single.Dispose();
        _single = null;
    }

    /// <summary>Runs once the launcher window has closed (which for the restart path means the next
    /// release's binary has already been started), with the launcher's own state already released.</summary>
    public static Action? AfterExit { get; set; }

    public static string Version {
        // An assembly with no version reports "0.0.0"; otherwise only major.minor.build is shown
        // and the revision is dropped.
        get { var v = typeof(Program).Assembly.GetName().Version; return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>A launcher swapped into place leaves the previous binary beside itself as
    /// <c>.old</c> (it cannot delete the image it runs from); remove it here. The extracted next
    /// release's temp directory is only removed after a restart, once the previous process has let
    /// go, hence the patient attempts around the restart. Best-effort beyond that.</summary>
    static void CleanupPreviousBinary(int attempts, string tempDir, bool cleanTemp) {
        var self = Environment.ProcessPath;
        if (self != null && File.Exists(self + ".old"))
            for (int i = 1; ; i++) {
                try { File.Delete(self + ".old"); break; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                    if (i >= attempts) { Log.Warn("could not remove old launcher: " + e.Message); break; }
                    Thread.Sleep(250);
                }
            }

        // The temp directory is removed only after a restart, when the process that extracted it
        // has gone; a failure is logged and start-up goes on.
        if (!cleanTemp || !Directory.Exists(tempDir)) return;
        try { Directory.Delete(tempDir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            Log.Warn($"could not clean {tempDir}: " + e.Message);
        }
    }
}
