/*
 * Runs the launcher's single window: on opening it checks the server for the current release,
 * brings the install up to date, and then offers Play. RunAsync drives that path through the
 * Updater: fetch a manifest, plan against the disk, and apply if the plan is not up to date.
 * Progress reports flow back through Show. SetStatus, ShowError and Wide are the only routes that
 * switch the lamp, the colours and the two-column layout, and ShowError relies on being called
 * after SetStatus. The window shares _cts, _ready and _fresh across runs: Closing cancels the
 * current token, and Play only acts once _ready holds a checked manifest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObroVel.Update;

namespace ObroVel.Launcher;

/// The whole product window: a status readout with its lamp, a progress gauge, a footer and the
/// play buttons. No menus.
public sealed class LauncherWindow : Window {
    readonly Updater _updater;
    readonly Action _shutdown;
    readonly TextBlock _status, _percent, _detail;
    readonly Lamp _lamp;
    readonly Gauge _bar;
    readonly DockPanel _statusRow, _footer;
    readonly StackPanel _buttons;
    readonly Button _play, _retry, _playInstalled;
    /// <summary>
    /// Replaced at the start of every run; the Closing handler cancels whichever source is current
    /// at that moment.
    /// </summary>
    CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only after a run ends up to date, and cleared at the start of the next run, so Play
    /// never launches a stale or unchecked manifest.
    /// </summary>
    UpdateManifest? _ready;
    bool? _fresh; // a download with no game already on disk reads "downloading", a catch-up reads "updating"

    public LauncherWindow(Updater updater, Action shutdown) {
        _updater = updater;
        _shutdown = shutdown;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = Brand.Display,
                                  FontSize = 21, FontWeight = FontWeight.Bold, LetterSpacing = 0.5,
                                  Foreground = Brand.Readout, VerticalAlignment = VerticalAlignment.Center };
        _percent = new TextBlock { FontFamily = Brand.Display, FontSize = 21, FontWeight = FontWeight.Bold,
                                   LetterSpacing = 1, Foreground = Brand.LampAmberBrush, MinWidth = 54,
                                   TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                                   Margin = new Thickness(14, 0, 0, 0) };
        _detail = new TextBlock { FontSize = 12, Foreground = Brand.Muted,
                                  VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _lamp = new Lamp { Margin = new Thickness(1, 0, 12, 0) };
        _statusRow = new DockPanel { MinHeight = 28 };
        _bar = new Gauge { Counter = _percent, Margin = new Thickness(0, 11, 0, 0) };
        _footer = new DockPanel { Margin = new Thickness(0, 11, 0, 0) };
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                                    Margin = new Thickness(28, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Play stays disabled until a check succeeds; Retry and Play offline stay hidden until an
        // error is shown.
        _play = new Button { IsEnabled = false };
        _retry = new Button { IsVisible = false };
        _playInstalled = new Button { IsVisible = false };

        Brand.Init(this);
        Brand.Primary(_play, Strings.Play);
        Brand.Secondary(_retry, Strings.Retry);
        Brand.Secondary(_playInstalled, Strings.PlayOffline);
        // Even if Play were clicked mid-run, _ready is null then, so nothing launches.
        _play.Click += (_, _) => { if (_ready != null) Launch(_ready); };
        _retry.Click += async (_, _) => await RunAsync();
        // Reads the installed manifest at click time; if none is found, the click does nothing.
        _playInstalled.Click += (_, _) => { var m = _updater.ReadInstalledManifest(); if (m != null) Launch(m); };

        var site = Brand.Link(Strings.Website);
        site.Click += (_, _) => { Process.Start(new ProcessStartInfo("https://www.studio.example") { UseShellExecute = true })?.Dispose(); };

        // Bottom row: the first-run shortcut offer while there were none to manage yet, then the site link.
        var foot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22, HorizontalAlignment = HorizontalAlignment.Right };
        // The shortcut offer appears only when there is neither a setup record nor existing
        // shortcuts; once CreateShortcuts writes the record, the next start skips it.
        if (Installation.ReadSetup(_updater.InstallDir) == null && !Installation.HasShortcuts(_updater.InstallDir)) {
            var shortcuts = Brand.Link(Strings.CreateShortcuts);
            shortcuts.Click += (_, _) => CreateShortcuts(shortcuts);
            foot.Children.Add(shortcuts);
        }
        foot.Children.Add(site);
        var tag = Brand.Tag(Strings.LauncherVersion(Program.Version));
        DockPanel.SetDock(tag, Dock.Left);
        DockPanel.SetDock(foot, Dock.Right);
        // _detail is added last, so the DockPanel gives it the space left between the version tag
        // and the links.
        _footer.Children.AddRange([tag, foot, _detail]);

        _buttons.Children.AddRange([_playInstalled, _retry, _play]);
        DockPanel.SetDock(_lamp, Dock.Left);
        DockPanel.SetDock(_percent, Dock.Right);
        // _status goes in last so it fills the width between the lamp on the left and the percent
        // on the right.
        _statusRow.Children.AddRange([_lamp, _percent, _status]);
        // Two columns: status/bar/footer on the left, the buttons pinned to the far right spanning the
        // full height (kept visible and closest to where the pilot clicks).
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        layout.Children.Add(_statusRow);
        layout.Children.Add(_bar);
        layout.Children.Add(_footer);
        layout.Children.Add(_buttons);
        Grid.SetRow(_bar, 1);
        Grid.SetRow(_footer, 2);
        Grid.SetColumn(_buttons, 1);
        // Starts in the narrow layout: the buttons span all three rows of the right column.
        Wide(false);
        Content = Brand.Frame(layout);

        Opened += async (_, _) => { if (Demo is { } d) await DemoAsync(d); else await RunAsync(); };
        // Cancelling makes the awaits in RunAsync throw, which the first catch there logs as
        // cancelled rather than showing an error.
        Closing += (_, _) => _cts.Cancel();
    }

    void CreateShortcuts(Button link) {
        var dir = _updater.InstallDir;
        try {
            Installation.CreateShortcuts(dir, true, true);
            // The setup record and the disabled link below keep the shortcuts from being created
            // twice.
            Installation.WriteSetup(dir, new SetupInfo(true, true, DateTime.UtcNow.ToString("O")));
            // Second route to the game there is; the pilot should see it, and so should the OS's uninstall list.
            var m = _updater.ReadInstalledManifest();
            // Without an installed manifest there is no version or size to register, so the
            // uninstall entry is skipped.
            if (m != null) Installation.RegisterUninstall(dir, m.Version, Installation.InstallBytes(m));
            link.Content = Strings.ShortcutsCreated;
            link.IsEnabled = false;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                        System.Runtime.InteropServices.COMException or System.Security.SecurityException) {
            Log.Warn("shortcuts failed: " + e.Message);
            ShowError(Strings.InstallFailed(e.Message));
        }
    }

    /// <summary>
    /// Each call resets the buttons and the token, so Retry can run the whole check again from the
    /// start.
    /// </summary>
    async Task RunAsync() {
        _retry.IsVisible = false;
        _playInstalled.IsVisible = false;
        _play.IsEnabled = false;
        _ready = null;
        _cts.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Captured by the progress callback, so reports arriving before the manifest is fetched
        // use an empty version.
        string version = "";
        var progress = new Progress<UpdateProgress>(p => Show(p, version));
        try {
            SetStatus(Strings.Checking, indeterminate: true);
            var target = await _updater.FetchManifestAsync(ct);
            version = target.Version;

            SetStatus(Strings.Scanning, indeterminate: false);
            var plan = await _updater.PlanAsync(target, progress, ct);
            if (!plan.UpToDate) {
                // Thrown rather than shown directly, so it goes through the same error mapping;
                // that mapping then also keeps Play offline hidden.
                if (_updater.IsGameRunning(target)) throw new UpdateException(UpdateError.GameRunning, "game is running");
                SetStatus(DownloadText(target.Version), indeterminate: false);
                // Stays amber for the whole download. The uninstall entry is refreshed before applying,
                // since the launcher exits to swap itself in.
                Installation.RefreshUninstallEntry(_updater.InstallDir, target.Version, Installation.InstallBytes(target));
                // True means the launcher must restart itself. False falls through to the ready
                // state below, as does an up-to-date plan.
                if (await _updater.ApplyAsync(plan, progress, ct)) {
                    Program.ReleaseSingleInstance(); // we restart the next release's binary below; it must own the mutex
                    var self = Environment.ProcessPath;
                    // The --updated argument makes the new process wait up to 15 seconds for the
                    // mutex, retry deleting the .old binary and clean the temp directory.
                    if (self != null) Process.Start(new ProcessStartInfo(self, "--updated") { UseShellExecute = false })?.Dispose();
                    _shutdown(); // the next release is exec'd by the above; the new process comes up uninterrupted
                    return;
                }
            }

            SetStatus(Strings.Ready(target.Version), indeterminate: false);
            _bar.Value = 1;
            _detail.Text = "";
            // The ready state is reached only here; every other outcome ends in blinking amber or
            // red.
            _lamp.Lit = Lamp.State.Green; _lamp.Blink = false; // all current: green where amber meant working on it
            _ready = target;
            _play.IsEnabled = true;
            _play.Focus();
            await Brand.CaptureIfRequestedAsync(this, _shutdown);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            Log.Info("cancelled");
        } catch (Exception e) when (e is UpdateException or System.Net.Http.HttpRequestException or IOException
                                         or UnauthorizedAccessException or OperationCanceledException or InvalidDataException) {
            Log.Warn("update failed: " + e.GetType().Name + ": " + e.Message);
            // For example, an HttpRequestException maps to Offline, and an IOException or
            // UnauthorizedAccessException maps to Disk, which shows the exception message.
            var kind = e is UpdateException ue ? ue.Error
                     : e is InvalidDataException ? UpdateError.Invalid
                     : e is System.Net.Http.HttpRequestException or OperationCanceledException ? UpdateError.Offline
                     : UpdateError.Disk;
            string text = kind switch {
                UpdateError.Offline        => Strings.Offline,
                UpdateError.GameRunning    => Strings.GameRunning,
                UpdateError.Invalid        => Strings.Invalid,
                _                          => Strings.Disk(e.Message),
            };
            ShowError(text);
            // Offering the installed game makes no sense while it is running, or when there is no
            // installed manifest to start.
            _playInstalled.IsVisible = kind != UpdateError.GameRunning && _updater.ReadInstalledManifest() != null;
        }
    }

    /// <summary>
    /// The ??= computes the answer once per window and keeps it, so the wording stays the same
    /// across retries and progress reports even if the state or manifest read differently later.
    /// </summary>
    string DownloadText(string version) => (_fresh ??= _updater.ReadState() == null && _updater.ReadInstalledManifest() == null)
        ? Strings.DownloadingGame(version) : Strings.Downloading(version);

    void Launch(UpdateManifest m) {
        SetStatus(Strings.Starting, indeterminate: true);
        try {
            // The returned process is disposed at once; the launcher then shuts down. On a
            // failure, the error is shown instead and Retry appears.
            _updater.StartGame(m).Dispose();
            _shutdown();
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or InvalidDataException) {
            Log.Error("game start failed: " + e.Message);
            ShowError(Strings.Disk(e.Message));
        }
    }

    /// <summary>
    /// SetStatus runs first and resets everything to the working look; the lines after it override
    /// that look with the error colours, the red lamp and the wide layout.
    /// </summary>
    void ShowError(string text) {
        SetStatus(text, indeterminate: false);
        _status.Foreground = Brand.Danger; // only the message goes red
        _detail.Text = "";
        _percent.IsVisible = false;        // no percent left over beside an error
        Wide(true);
        _lamp.Lit = Lamp.State.Red; _lamp.Blink = false;
        _retry.IsVisible = true;
    }

    void SetStatus(string text, bool indeterminate) {
        _status.Foreground = Brand.Readout;
        _status.Text = text;
        Wide(false);
        _lamp.Lit = Lamp.State.Amber; _lamp.Blink = true; // every working status is one thing: blinking amber
        _bar.Indeterminate = indeterminate;
        _percent.IsVisible = !indeterminate;
        // A determinate status starts the bar at zero; an indeterminate one leaves the old value
        // under the animation.
        if (!indeterminate) _bar.Value = 0;
    }

    // Wide: the status row and footer take both columns and the buttons drop to the bar's row.
    void Wide(bool wide) {
        Grid.SetColumnSpan(_statusRow, wide ? 2 : 1);
        Grid.SetColumnSpan(_footer, wide ? 2 : 1);
        Grid.SetRow(_buttons, wide ? 1 : 0);
        Grid.SetRowSpan(_buttons, wide ? 1 : 3);
        _buttons.Margin = wide ? new Thickness(28, 8, 0, 0) : new Thickness(28, 0, 0, 0);
    }

    /// <summary>Compose a state by itself: which status reaches the window is decided by events on a
    /// real server, not something one can stand on.</summary>
    static string? Demo => null;

    /// <summary>
    /// Puts the window straight into one fixed state without contacting the server; an unrecognised
    /// name gives the ready state.
    /// </summary>
    async Task DemoAsync(string demo) {
        switch (demo) {
          case "checking": SetStatus(Strings.Checking, indeterminate: true); break;
          case "progress": SetStatus(Strings.Downloading("0.4.15"), indeterminate: false);
                           Show(new UpdateProgress("download", 224_395_264, 487_587_840), "0.4.15"); break;
          case "error":    ShowError(Strings.Offline); _playInstalled.IsVisible = true; break;
          default:         SetStatus(Strings.Ready("0.4.15"), indeterminate: false);
                           _bar.Value = 1; _lamp.Lit = Lamp.State.Green; _lamp.Blink = false; _play.IsEnabled = true; break;
        }
        await Brand.CaptureIfRequestedAsync(this, _shutdown);
    }

    /// <summary>
    /// Called on the UI thread through Progress. The fraction is Done over Total, so Done 50 of
    /// Total 200 fills the bar to 0.25, and a Total of zero gives 0 instead of dividing by zero.
    /// </summary>
    void Show(UpdateProgress p, string version) {
        _bar.Indeterminate = false;
        _percent.IsVisible = true;
        _bar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
        switch (p.Phase) {
          // DownloadText keeps the downloading or updating wording chosen on its first call.
          case "download": _status.Text = DownloadText(version);
                           _detail.Text = Strings.Progress(p.Done, p.Total); break;
          case "assemble": _status.Text = Strings.Assembling;
                           _detail.Text = Strings.Progress(p.Done, p.Total); break;
          // Applying reports no byte counts, so the detail line is cleared.
          case "apply":    _status.Text = Strings.Applying;
                           _detail.Text = ""; break;
          // Any phase not named above reads as scanning, which is the status set before PlanAsync.
          default:         _status.Text = Strings.Scanning;
                           _detail.Text = Strings.Progress(p.Done, p.Total); break;
        }
    }
}
