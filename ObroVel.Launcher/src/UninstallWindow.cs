/*
 * Builds a window that removes the installation found in the updater's install directory. The
 * constructor checks whether that directory holds an installation. If it does not, the window
 * shows a not-installed message and hides the uninstall button and the user-data checkbox, leaving
 * only a Close button. Clicking Uninstall runs UninstallAsync. It stops if the installed manifest
 * reports the game running. Otherwise it locks the controls and runs Installation.Uninstall on a
 * background thread. If the running executable sits directly in the install folder, it registers a
 * self-delete through Program.AfterExit. Cancel, later relabelled Close, always calls the shutdown
 * callback.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObroVel.Update;

namespace ObroVel.Launcher;

public sealed class UninstallWindow : Window
{
    private readonly Updater _updater;
    private readonly Action _shutdown;
    private readonly TextBlock _lead;
    private readonly CheckBox _userData;
    private readonly Gauge _bar;
    private readonly Button _uninstall;
    private readonly Button _cancel;

    public UninstallWindow(Updater updater, Action shutdown)
    {
        _lead = new TextBlock { FontSize = 14, Foreground = Brand.Ice, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
        _userData = Brand.Check(Strings.DeleteUserData, false);
        _bar = new Gauge { Indeterminate = true, IsVisible = false, Margin = new Thickness(0, 10, 0, 0) };
        _uninstall = new Button();
        _cancel = new Button();
        _updater = updater;
        _shutdown = shutdown;
        Brand.Init(this);
        Title = "ObroVel – " + Strings.Uninstall;

        Brand.Primary(_uninstall, Strings.Uninstall);
        Brand.Secondary(_cancel, Strings.Cancel);
        // This handler stays attached after the button is relabelled Close, so Close also calls
        // _shutdown.
        _cancel.Click += (_, _) => _shutdown();
        _uninstall.Click += async (_, _) => await UninstallAsync();

        var dir = _updater.InstallDir;
        var installed = Installation.IsInstalled(dir);
        _lead.Text = installed ? Strings.UninstallLead(dir) : Strings.NotInstalledHere(dir);
        _uninstall.IsVisible = _userData.IsVisible = installed;
        if (!installed)
        {
            Brand.Secondary(_cancel, Strings.Close);
        }

        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Brand.Heading(Strings.UninstallTitle));
        body.Children.Add(_lead);
        body.Children.Add(_userData);
        body.Children.Add(_bar);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Margin = new Thickness(28, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        buttons.Children.Add(_cancel);
        buttons.Children.Add(_uninstall);
        DockPanel.SetDock(buttons, Dock.Bottom);
        var dock = new DockPanel();
        // The buttons go in before the body, so the body, as the last child, takes the space left
        // above the bottom-docked buttons.
        dock.Children.Add(buttons);
        dock.Children.Add(body);
        Content = Brand.Frame(dock);

        Opened += async (_, _) => await Brand.CaptureIfRequestedAsync(this, _shutdown);
    }

    private async Task UninstallAsync()
    {
        var dir = _updater.InstallDir;
        var manifest = _updater.ReadInstalledManifest();
        // With no readable manifest the running check is skipped and uninstalling goes ahead.
        if (manifest is not null && _updater.IsGameRunning(manifest))
        {
            _lead.Text = Strings.CloseGameFirst;
            _lead.Foreground = Brand.Danger;
            // Returning here leaves every control enabled, so the user can retry once the game is
            // closed.
            return;
        }

        // The checkbox is read before it is disabled just below.
        var userData = _userData.IsChecked == true;
        // Locking every button stops a second uninstall or a close while the background work runs.
        _cancel.IsEnabled = _userData.IsEnabled = _uninstall.IsEnabled = false;
        _bar.IsVisible = true;
        _lead.Foreground = Brand.Ice;
        _lead.Text = Strings.Uninstalling;

        var self = Environment.ProcessPath is { } p ? Path.GetFullPath(p) : null;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        // This is true only when the executable's own folder equals the trimmed install root,
        // ignoring case. An executable in a subfolder does not count.
        var selfInside = self is not null && string.Equals(Path.GetDirectoryName(self), root, StringComparison.OrdinalIgnoreCase);

        // The leftover count is the only part of the result used here.
        var leftover = await Task.Run(() => Installation.Uninstall(dir, _updater, userData, self));
        if (selfInside)
        {
            // Deletion is deferred to AfterExit instead of running now. self is non-null because
            // selfInside requires it.
            Program.AfterExit = () => Installation.ScheduleSelfDelete(self!, Path.GetFullPath(dir));
        }

        _bar.IsVisible = false;
        // For example, zero leftovers shows Uninstalled, while three shows
        // UninstalledLeftovers(3).
        _lead.Text = leftover.Count == 0 ? Strings.Uninstalled : Strings.UninstalledLeftovers(leftover.Count);
        _userData.IsVisible = _uninstall.IsVisible = false;
        _cancel.IsEnabled = true;
        Brand.Secondary(_cancel, Strings.Close);
    }
}
