/*
 * Builds the first-run install screen in code and keeps its Install button in step with two
 * inputs: the manifest fetched from the updater and the folder typed or picked. When the window
 * opens, LoadAsync fetches the manifest into _target and shows a Retry button if that fails. Every
 * change to the path box reruns Validate, including a change made by BrowseAsync. Validate checks
 * the folder, compares free space with the manifest's size, and enables Install only when nothing
 * is flagged red and _busy is clear.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using ObroVel.Update;

namespace ObroVel.Launcher;

/// <summary>
/// First-run install flow: pick a target folder, see how much space it needs, choose shortcuts and install.
/// </summary>
public sealed partial class SetupWindow : Window
{
    readonly Updater _updater;
    /// <summary>
    /// Handed to Brand.CaptureIfRequestedAsync, which is only called once a manifest has loaded.
    /// </summary>
    readonly Action _shutdown;
    readonly TextBox _path;
    readonly Button _browse;
    readonly CheckBox _desktop;
    readonly CheckBox _startMenu;
    readonly TextBlock _lead;
    readonly TextBlock _space;
    readonly Gauge _bar;
    readonly Button _install;
    readonly Button _retry;
    /// <summary>
    /// Null until FetchManifestAsync succeeds; while it is null, Validate shows no space line and
    /// keeps Install disabled.
    /// </summary>
    UpdateManifest? _target;
    /// <summary>
    /// Read here only by Validate, which keeps Install disabled while it is set even if every check
    /// passes.
    /// </summary>
    bool _busy;

    public SetupWindow(Updater updater, Action shutdown)
    {
        _updater = updater;
        _shutdown = shutdown;

        Brand.Init(this);

        _path = new TextBox { FontSize = 13, MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(2) };
        Brand.Field(_path);
        // The default is assigned before the TextChanged handler is attached, so no Validate runs
        // here; the first one runs at the end of LoadAsync.
        _path.Text = Installation.DefaultInstallDir;
        _path.TextChanged += (_, _) => Validate();
        _browse = new Button();
        Brand.Secondary(_browse, Strings.Browse);
        _browse.VerticalAlignment = VerticalAlignment.Stretch;
        _browse.Click += async (_, _) => await BrowseAsync();
        // The browse button takes the second, Auto-sized column, and the path box fills the
        // remaining width.
        Grid.SetColumn(_browse, 1);
        var pathRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { _path, _browse },
        };

        _desktop = Brand.Check(Strings.DesktopShortcut, true);
        _startMenu = Brand.Check(Strings.StartMenuEntry, true);

        _lead = new TextBlock { FontSize = 13, Foreground = Brand.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12) };
        _space = new TextBlock { FontSize = 12, Foreground = Brand.Muted, Margin = new Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _bar = new Gauge { Indeterminate = true, IsVisible = false, Margin = new Thickness(0, 10, 0, 0) };

        // Starts disabled; only Validate turns it on, after a manifest and a usable folder are
        // both present.
        _install = new Button { IsEnabled = false };
        Brand.Primary(_install, Strings.Install);
        _install.Click += async (_, _) => await InstallAsync();
        // Hidden until LoadAsync catches a failure; rerunning LoadAsync hides it again before it
        // fetches.
        _retry = new Button { IsVisible = false };
        Brand.Secondary(_retry, Strings.Retry);
        _retry.Click += async (_, _) => await LoadAsync();

        var version = Brand.Tag(Strings.LauncherVersion(Program.Version));
        version.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(version, Dock.Right);

        var options = new DockPanel
        {
            Margin = new Thickness(0, 6, 0, 0),
            Children =
            {
                version,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 26, Children = { _desktop, _startMenu } },
            },
        };

        var center = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Children =
            {
                Brand.Heading(Strings.InstallTitle),
                _lead,
                new TextBlock { Text = Strings.InstallFolder, FontSize = 12, Foreground = Brand.Muted, Margin = new Thickness(0, 0, 0, 4) },
                pathRow,
                _space,
                options,
                _bar,
            },
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = 10,
            Margin = new Thickness(28, 0, 0, 4),
            Children = { _retry, _install },
        };
        // A DockPanel gives its last child the leftover space, so the docked buttons are listed
        // before the centre panel.
        DockPanel.SetDock(buttons, Dock.Right);
        Content = Brand.Frame(new DockPanel { Children = { buttons, center } });

        // Load after the window is shown, so a failed load is a screen to read, not a launcher that never appeared.
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>Asks for the manifest and shows the space the download will need.</summary>
    async Task LoadAsync()
    {
        // Clears the red text and Retry button from an earlier failed attempt before trying again.
        _retry.IsVisible = false;
        _lead.Foreground = Brand.Muted;
        _lead.Text = Strings.Checking;
        try
        {
            // No cancellation token is passed, so the fetch runs until it completes or throws.
            _target = await _updater.FetchManifestAsync(CancellationToken.None);
            _lead.Text = Strings.InstallLead(_target.Version, Strings.Bytes(Installation.InstallBytes(_target)));
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or OperationCanceledException or InvalidDataException)
        {
            Log.Warn("setup: manifest failed: " + ex.Message);
            // An UpdateException whose Error is Invalid gets the verification message, and every
            // other caught failure is reported as offline. Exception types outside the filter are
            // not caught here.
            _lead.Text = ex is UpdateException { Error: UpdateError.Invalid } ? Strings.Invalid : Strings.Offline;
            _lead.Foreground = Brand.Danger;
            _retry.IsVisible = true;
        }

        // Runs on both paths, so the space line and the Install button reflect whether _target is
        // now set.
        Validate();
        if (_target is not null)
            await Brand.CaptureIfRequestedAsync(this, _shutdown);
    }

    /// <summary>Whether the install may proceed; shows what is missing.</summary>
    bool Validate()
    {
        // Validate signals a problem only by painting _space with Brand.Danger, and the ok check
        // below reads that colour back. Resetting it first stops a stale red from blocking
        // Install.
        _space.Foreground = Brand.Muted;
        // A null box is treated as an empty path, and CheckTarget then judges it like any other.
        var dir = _path.Text?.Trim() ?? "";
        var problem = Installation.CheckTarget(dir);
        if (problem != TargetProblem.None)
        {
            _space.Text = problem switch
            {
                TargetProblem.ProgramFiles => Strings.ProgramFilesFolder,
                TargetProblem.NotEmpty => Strings.FolderNotEmpty,
                _ => Strings.BadFolder,
            };
            _space.Foreground = Brand.Danger;
        }
        else if (_target is { } m)
        {
            // Space is checked only for a valid folder with a loaded manifest. The plain message
            // shows InstallBytes, but the comparison and the shortage message use NeededBytes. For
            // example, if NeededBytes is 3 GB and 2 GB is free, the shortage message reads 3.00 GB
            // required and 2.00 GB available.
            var need = Strings.Bytes(Installation.InstallBytes(m));
            var free = Installation.FreeBytes(dir);
            // If free space cannot be read, the requirement is still shown and the install is not
            // blocked.
            if (free is null)
                _space.Text = Strings.SpaceUnknown(need);
            else if (free.Value < Installation.NeededBytes(m))
            {
                _space.Text = Strings.NotEnoughSpace(Strings.Bytes(Installation.NeededBytes(m)), Strings.Bytes(free.Value));
                _space.Foreground = Brand.Danger;
            }
            else
                _space.Text = Strings.Space(need, Strings.Bytes(free.Value));
        }
        else
            _space.Text = "";

        // ok needs a clean folder, a manifest and no red space message; _busy blocks the button
        // but does not change the returned value.
        bool ok = problem == TargetProblem.None && _target is not null
            && _space.Foreground != Brand.Danger;
        _install.IsEnabled = ok && !_busy;
        return ok;
    }

    async Task BrowseAsync()
    {
        // Start in the nearest existing folder we can walk up to.
        IStorageFolder? start = null;
        try
        {
            // Walks up through parent folders until one exists; GetDirectoryName returns null at a
            // root, and that ends the loop. For example, C:\Games\ObroVel, where only C:\Games
            // exists, opens the picker at C:\Games.
            var path = _path.Text?.Trim();
            while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                path = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(path))
                start = await StorageProvider.TryGetFolderFromPathAsync(path);
        }
        catch (ArgumentException) { /* bad path characters: start at the default */ }

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.PickFolder,
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });
        // The list pattern matches exactly one non-null folder; a cancelled picker returns none
        // and leaves the path unchanged.
        if (folders is not [{ } one])
            return;
        // A folder with no local path is ignored. Assigning Text fires TextChanged, which reruns
        // Validate for the new folder.
        if (one.TryGetLocalPath() is { } local)
            _path.Text = Installation.NormalizePickedFolder(local);
    }
}
