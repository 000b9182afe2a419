using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using ObroVel.Update;

namespace ObroVel.Launcher;

public sealed partial class SetupWindow
{
    /// <summary>
    /// Installs the launcher into the chosen folder with the chosen shortcuts, then hands over to
    /// the installed copy, which downloads the game.
    /// </summary>
    async Task InstallAsync()
    {
        if (!Validate() || _target is not { } target)
            return;
        _busy = true;
        SetControlsEnabled(false);
        _bar.IsVisible = true;
        _space.Foreground = Brand.Muted;
        _space.Text = Strings.Installing;

        var folder = _path.Text!.Trim();
        var options = new SetupInfo(_desktop.IsChecked == true, _startMenu.IsChecked == true);
        try
        {
            // Off the UI thread, as the uninstall runs: copying and the shell links take a moment.
            var exe = await Task.Run(() => Installation.Install(folder, Environment.ProcessPath!, options,
                                                                 target.Version, Installation.InstallBytes(target)));
            // The installed launcher must own the single-instance mutex, so this one lets go first.
            Program.ReleaseSingleInstance();
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })?.Dispose();
            _shutdown();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or SecurityException)
        {
            Log.Warn("setup: install failed: " + e.Message);
            _bar.IsVisible = false;
            _space.Text = Strings.InstallFailed(e.Message);
            _space.Foreground = Brand.Danger;
            _busy = false;
            SetControlsEnabled(true);
        }
    }

    void SetControlsEnabled(bool enabled)
    {
        _path.IsEnabled = _browse.IsEnabled = _desktop.IsEnabled = _startMenu.IsEnabled = _install.IsEnabled = enabled;
    }
}
