/*
 * Headless UI tests of LauncherWindow and SetupWindow. Each test builds an Updater pointed at a
 * TestServer or at a loopback port with nothing listening, then shows the window. It then polls
 * the window's logical tree for text and button state until the expected state appears. Controls
 * are found by their Strings text rather than by name.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ObroVel.Launcher;
using ObroVel.Update;

namespace ObroVel.Tests;

public sealed class WindowTests : Scratch
{
    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 300 times, 50 ms apart, for about 15 seconds. The final assert turns a
        // timeout into a failure.
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static Button ButtonOf(Window window, string text) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, text));

    private static bool Shows(Window window, Func<string, bool> text) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text is { } s && text(s));

    [AvaloniaFact]
    public async Task LauncherWindowInstallsTheServedBuildAndEndsReadyToPlay()
    {
        using var server = new TestServer(Dir("server"));
        server.Publish(Build("build", new Dictionary<string, byte[]> { [Installation.GameExe] = [1, 2, 3] }), "2.0.1");
        var window = new LauncherWindow(new Updater(Dir("install"), server.ManifestUrl), () => { });
        window.Show();

        await Until(() => Shows(window, s => s == Strings.Ready("2.0.1")));
        Assert.True(ButtonOf(window, Strings.Play).IsEnabled);
        Assert.False(ButtonOf(window, Strings.Retry).IsVisible);
    }

    [AvaloniaFact]
    public async Task LauncherWindowWithNoServerShowsOfflineWithRetry()
    {
        // The port was just freed and nothing listens on it, so fetching fails and the window
        // should show Offline.
        var updater = new Updater(Dir("install"), new Uri($"http://127.0.0.1:{TestServer.FreePort()}/manifest.json"));
        var window = new LauncherWindow(updater, () => { });
        window.Show();

        await Until(() => Shows(window, s => s == Strings.Offline));
        Assert.True(ButtonOf(window, Strings.Retry).IsVisible);
        Assert.False(ButtonOf(window, Strings.Play).IsEnabled);
    }

    [AvaloniaFact]
    public async Task SetupWindowOffersAnEmptyFolderAndRefusesAnOccupiedOne()
    {
        using var server = new TestServer(Dir("server"));
        var manifest = server.Publish(Build("build", new Dictionary<string, byte[]> { [Installation.GameExe] = Random(3000, 3) }), "2.0.1");
        var window = new SetupWindow(new Updater(Dir("downloads"), server.ManifestUrl), () => { });
        window.Show();
        // The path box is the only TextBox in the window.
        var path = window.GetLogicalDescendants().OfType<TextBox>().Single();
        var install = ButtonOf(window, Strings.Install);

        // Install becomes enabled before any path is typed, so the window starts with a usable
        // folder.
        await Until(() => install.IsEnabled);
        // The server folder already holds manifest.json, so it counts as occupied.
        path.Text = Path.Combine(Root, "server");
        await Until(() => Shows(window, s => s == Strings.FolderNotEmpty));
        Assert.False(install.IsEnabled);

        path.Text = Dir("empty");
        await Until(() => install.IsEnabled);
        // StartsWith is used because the shown text may go on after the space message.
        var need = Strings.SpaceUnknown(Strings.Bytes(Installation.InstallBytes(manifest)));
        Assert.True(Shows(window, s => s.StartsWith(need, StringComparison.Ordinal)));
    }
}
