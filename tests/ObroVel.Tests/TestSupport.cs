/*
 * Shared fixtures for the tests: a headless Avalonia app, a Scratch base class, a TestServer and a
 * Phases recorder. Scratch gives each test a temporary folder whose sandbox subfolder is published
 * through OBROVEL_SANDBOX. A test derives from Scratch, writes build folders with Build and
 * publishes them with TestServer.Publish. It then points an Updater at the server's ManifestUrl
 * over loopback HTTP. Phases records progress phases as they are reported.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using ObroVel.Launcher;
using ObroVel.Update;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ObroVel.Tests.TestApp))]
// Installation's sandbox is one environment variable for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroVel.Tests;

public static class TestApp
{
    /// <summary>
    /// The headless platform lets windows be created and shown without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A scratch folder per test, which is also the sandbox that Installation uses.</summary>
public abstract class Scratch : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("obrovel-test-").FullName;

    /// <summary>
    /// Only the path is set; the sandbox folder itself isn't created here.
    /// </summary>
    protected Scratch() => Environment.SetEnvironmentVariable("OBROVEL_SANDBOX", Path.Combine(Root, "sandbox"));

    /// <summary>
    /// CreateDirectory returns an existing folder too, so the same name can be asked for twice.
    /// </summary>
    protected string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>Writes files into a build folder (relative path → bytes) and returns the folder.</summary>
    protected string Build(string name, IReadOnlyDictionary<string, byte[]> files)
    {
        var dir = Dir(name);
        foreach (var (path, data) in files)
        {
            // Parent folders are made first, so nested paths such as data/level.pck can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllBytes(Path.Combine(dir, path), data);
        }
        return dir;
    }

    public void Dispose()
    {
        // The variable is cleared before the folder is deleted, so a later test never sees this
        // test's sandbox.
        Environment.SetEnvironmentVariable("OBROVEL_SANDBOX", null);
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// The same seed gives the same bytes, which keeps sizes and chunk splits repeatable.
    /// </summary>
    protected static byte[] Random(int size, int seed)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }
}

/// <summary>The update server as ManifestBuilder's output is served: manifest.json beside objects/, on loopback.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly string Folder;
    public readonly Uri ManifestUrl;

    public TestServer(string folder)
    {
        Folder = folder;
        var port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        ManifestUrl = new Uri($"http://127.0.0.1:{port}/manifest.json");
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Binding port 0 lets the system pick a port, which is released straight away. WindowTests
    /// also uses it to get a URL with nothing listening.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Publishes a build folder as the served version.</summary>
    public UpdateManifest Publish(string build, string version)
    {
        // Folder is handed to ManifestBuilder so the objects sit under the served folder; the
        // second result is discarded.
        var (manifest, _) = ManifestBuilder.Build(build, version, Installation.GameExe, Folder, new Dictionary<string, long>());
        // Writing manifest.json again replaces the served version, so publishing twice moves the
        // server to the new build.
        File.WriteAllBytes(Path.Combine(Folder, "manifest.json"), manifest.ToJson());
        return manifest;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Close in Dispose makes GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            // The URL path maps onto Folder, e.g. /manifest.json becomes Folder/manifest.json.
            var file = Path.Combine(Folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                context.Response.StatusCode = 404;
            // The response is closed in both branches; otherwise the client would keep waiting.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Keeps the phases in the order they were reported, each once.</summary>
public sealed class Phases : IProgress<UpdateProgress>
{
    public readonly List<string> Seen = [];

    public void Report(UpdateProgress value)
    {
        // The lock allows Report to be called from several threads. Only consecutive repeats are
        // dropped: download, download, assemble is kept as download, assemble.
        lock (Seen)
            if (Seen.LastOrDefault() != value.Phase)
                Seen.Add(value.Phase);
    }
}
