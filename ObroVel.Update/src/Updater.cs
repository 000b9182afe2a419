using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObroVel.Update;

/// <summary>
/// The client side of an update: fetches and checks the manifest, plans it against the files on
/// disk, downloads the chunks that are missing, swaps the changed files in and starts the game.
/// </summary>
public sealed class Updater
{
    private static readonly HttpClient Http = new();
    private readonly Uri _manifestUrl;

    public Updater(string installDir, Uri manifestUrl)
    {
        InstallDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
        _manifestUrl = manifestUrl;
    }

    public string InstallDir { get; }

    private string StateFile => Path.Combine(InstallDir, PathRules.StateDirName, "installed.json");

    /// <summary>Where chunks and assembled files wait; the restarted launcher removes it after a self-update.</summary>
    private string TempDir => Path.Combine(InstallDir, PathRules.StateDirName, "tmp");

    public async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct) =>
        UpdateManifest.Parse(await GetAsync(_manifestUrl, UpdateManifest.MaxManifestBytes, ct));

    /// <summary>The body of <paramref name="url"/>, of at most <paramref name="limit"/> bytes.</summary>
    private static async Task<byte[]> GetAsync(Uri url, long limit, CancellationToken ct)
    {
        UpdateConfig.RequireAllowedUrl(url, allowLoopback: UpdateConfig.DebugBuild);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        var result = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(buffer, ct)) > 0)
        {
            if (result.Length + n > limit)
                throw new UpdateException(UpdateError.Invalid, $"'{url}' is larger than {limit} bytes.");
            result.Write(buffer, 0, n);
        }
        return result.ToArray();
    }

    /// <summary>Downloads one zlib object and checks it against its manifest entry.</summary>
    private async Task<byte[]> DownloadChunkAsync(ManifestChunk chunk, CancellationToken ct)
    {
        var stored = await GetAsync(new Uri(_manifestUrl, UpdateManifest.ObjectPath(chunk.Sha256)), chunk.Stored, ct);
        var data = new byte[chunk.Size];
        int read;
        try
        {
            using var z = new ZLibStream(new MemoryStream(stored), CompressionMode.Decompress);
            read = z.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            if (read == data.Length && z.ReadByte() >= 0) read++;       // longer than the manifest says
        }
        catch (InvalidDataException) { read = -1; }
        if (read != chunk.Size || !Hashing.HexEquals(Hashing.Sha256Hex(data), chunk.Sha256))
            throw new UpdateException(UpdateError.Invalid, $"Chunk {chunk.Sha256} does not match the manifest.");
        return data;
    }

    public Task<UpdatePlan> PlanAsync(UpdateManifest target, IProgress<UpdateProgress> progress, CancellationToken ct) =>
        Task.Run(() => Plan(target, progress, ct), ct);

    private UpdatePlan Plan(UpdateManifest target, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var records = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in ReadState()?.Files ?? [])
            records[r.Path] = r;
        var changed = new List<FilePlan>();
        var unchanged = new List<InstalledFile>();
        var download = new List<ManifestChunk>();
        var queued = new HashSet<string>(StringComparer.Ordinal);
        long done = 0, total = target.Files.Sum(f => f.Size);
        progress.Report(new UpdateProgress("scan", 0, total));
        foreach (var f in target.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = PathRules.Resolve(InstallDir, f.Path);
            var local = new Dictionary<string, LocalChunk>(StringComparer.Ordinal);
            var info = new FileInfo(path);
            var ticks = info.Exists ? info.LastWriteTimeUtc.Ticks : 0;
            // Unchanged: the size and write time that were recorded with the target's hash, else the hash itself.
            if (info.Exists && info.Length == f.Size && records.TryGetValue(f.Path, out var r) &&
                r.Size == f.Size && r.WriteTicks == ticks && Hashing.HexEquals(r.Sha256, f.Sha256))
                unchanged.Add(r);
            else if (info.Exists && Scan(path, target.Chunking, f, local) is var hash &&
                     info.Length == f.Size && Hashing.HexEquals(hash, f.Sha256))
                unchanged.Add(new InstalledFile(f.Path, f.Size, f.Sha256, ticks));
            else
            {
                changed.Add(new FilePlan(f, local));
                foreach (var c in f.Chunks)
                    if (!local.ContainsKey(c.Sha256) && queued.Add(c.Sha256))
                        download.Add(c);
            }
            progress.Report(new UpdateProgress("scan", done += f.Size, total));
        }
        var wanted = new HashSet<string>(target.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var delete = (ReadInstalledManifest()?.Files ?? []).Select(f => f.Path).Where(p => !wanted.Contains(p)).ToList();
        return new UpdatePlan(target, changed, download, delete, unchanged);
    }

    /// <summary>
    /// Cuts an installed file the way ManifestBuilder cuts, noting in <paramref name="local"/> the
    /// chunks of <paramref name="target"/> it holds; returns the file's hash.
    /// </summary>
    private static string Scan(string path, ChunkingParameters chunking, ManifestFile target, Dictionary<string, LocalChunk> local)
    {
        var wanted = target.Chunks.Select(c => c.Sha256).ToHashSet(StringComparer.Ordinal);
        using var stream = File.OpenRead(path);
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        ManifestBuilder.Cut(stream, chunking, (span, data) =>
        {
            whole.AppendData(data);
            if (wanted.Contains(span.Sha256))
                local.TryAdd(span.Sha256, new LocalChunk(path, span.Offset, span.Length));
        });
        return Convert.ToHexStringLower(whole.GetHashAndReset());
    }

    /// <summary>
    /// Downloads, assembles and swaps in what <paramref name="plan"/> changes; true when the running
    /// launcher was replaced and has to restart.
    /// </summary>
    public Task<bool> ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken ct) =>
        Task.Run(() => ApplyCoreAsync(plan, progress, ct), ct);

    private async Task<bool> ApplyCoreAsync(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var tmp = TempDir;
        Directory.CreateDirectory(tmp);
        long done = 0;
        progress.Report(new UpdateProgress("download", 0, plan.DownloadBytes));
        foreach (var c in plan.Download)
        {
            ct.ThrowIfCancellationRequested();
            File.WriteAllBytes(Path.Combine(tmp, c.Sha256), await DownloadChunkAsync(c, ct));
            progress.Report(new UpdateProgress("download", done += c.Stored, plan.DownloadBytes));
        }

        // Each changed file is put together in tmp and checked whole before anything installed is touched.
        long total = plan.Changed.Sum(p => p.File.Size);
        done = 0;
        progress.Report(new UpdateProgress("assemble", 0, total));
        for (var i = 0; i < plan.Changed.Count; i++)
        {
            var (file, local) = (plan.Changed[i].File, plan.Changed[i].Local);
            using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var output = File.Create(Path.Combine(tmp, "file" + i)))
                foreach (var c in file.Chunks)
                {
                    ct.ThrowIfCancellationRequested();
                    var data = local.TryGetValue(c.Sha256, out var l) ? ReadLocal(l) : File.ReadAllBytes(Path.Combine(tmp, c.Sha256));
                    whole.AppendData(data);
                    output.Write(data);
                    progress.Report(new UpdateProgress("assemble", done += data.Length, total));
                }
            if (!Hashing.HexEquals(Convert.ToHexStringLower(whole.GetHashAndReset()), file.Sha256))
                throw new UpdateException(UpdateError.Invalid, $"'{file.Path}' does not match the manifest.");
        }

        var self = Environment.ProcessPath is { } exe ? Path.GetFullPath(exe) : null;
        var replacedSelf = false;
        var files = new List<InstalledFile>(plan.Unchanged);
        progress.Report(new UpdateProgress("apply", 0, plan.Changed.Count));
        for (var i = 0; i < plan.Changed.Count; i++)
        {
            var file = plan.Changed[i].File;
            var dest = PathRules.Resolve(InstallDir, file.Path);
            var part = Path.Combine(tmp, "file" + i);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(part, File.GetUnixFileMode(part) | UnixFileMode.UserExecute);
            try { File.Move(part, dest, overwrite: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // In use (the running launcher on Windows): it can still be renamed out of the way.
                File.Move(dest, dest + ".old", overwrite: true);
                File.Move(part, dest);
            }
            replacedSelf |= string.Equals(dest, self, StringComparison.OrdinalIgnoreCase);
            files.Add(new InstalledFile(file.Path, file.Size, file.Sha256, File.GetLastWriteTimeUtc(dest).Ticks));
            progress.Report(new UpdateProgress("apply", i + 1, plan.Changed.Count));
        }
        foreach (var rel in plan.Delete)
            File.Delete(PathRules.Resolve(InstallDir, rel));

        // Written last: an apply that broke off before here is found again by the next scan.
        File.WriteAllBytes(Path.Combine(InstallDir, UpdateManifest.FileName), plan.Target.ToJson());
        File.WriteAllBytes(StateFile, JsonSerializer.SerializeToUtf8Bytes(new InstallState(plan.Target.Version, files), UpdateManifest.Json));
        if (replacedSelf)
            return true;
        Directory.Delete(tmp, recursive: true);
        return false;
    }

    private static byte[] ReadLocal(LocalChunk chunk)
    {
        using var stream = File.OpenRead(chunk.Path);
        stream.Position = chunk.Offset;
        var data = new byte[chunk.Length];
        stream.ReadExactly(data);
        return data;
    }

    /// <summary>True while a process runs from this install's launch file.</summary>
    public bool IsGameRunning(UpdateManifest manifest)
    {
        var launch = PathRules.Resolve(InstallDir, manifest.Launch);
        var running = false;
        foreach (var process in Process.GetProcesses())
            using (process)
                try { running |= string.Equals(process.MainModule?.FileName, launch, StringComparison.OrdinalIgnoreCase); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
        return running;
    }

    public Process StartGame(UpdateManifest manifest) =>
        Process.Start(new ProcessStartInfo(PathRules.Resolve(InstallDir, manifest.Launch))
            { WorkingDirectory = InstallDir, UseShellExecute = false })
        ?? throw new InvalidOperationException("The game did not start.");

    /// <summary>The manifest of what is installed, or null where there is none that reads.</summary>
    public UpdateManifest? ReadInstalledManifest()
    {
        try { return UpdateManifest.Parse(File.ReadAllBytes(Path.Combine(InstallDir, UpdateManifest.FileName))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or UpdateException) { return null; }
    }

    /// <summary>The files as the last apply recorded them, or null where there is no record that reads.</summary>
    public InstallState? ReadState()
    {
        try { return JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(StateFile), UpdateManifest.Json) is { Files: not null } s ? s : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
