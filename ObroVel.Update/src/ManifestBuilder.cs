using System.IO.Compression;
using System.Security.Cryptography;

namespace ObroVel.Update;

/// <summary>
/// Turns a Godot export folder into a manifest: chunks each file (FastCDC), stores unseen chunks as
/// zlib objects, and reports how many were new so the caller can upload only those.
/// </summary>
public static class ManifestBuilder
{
    /// <returns>the manifest and the number of objects written locally</returns>
    public static (UpdateManifest Manifest, int ObjectsWritten) Build(string buildDir, string version,
        string launch, string objectsRoot, IReadOnlyDictionary<string, long> published, Action<string>? log = null)
    {
        buildDir = Path.GetFullPath(buildDir);
        var prm = ChunkingParameters.Default;
        var files = new List<ManifestFile>();
        var written = new Dictionary<string, long>(StringComparer.Ordinal);   // new objects → their stored size

        // Files are taken in ordinal order so that the same export always produces the same
        // manifest file order.
        foreach (var file in Directory.EnumerateFiles(buildDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var rel = PathRules.ToManifestPath(buildDir, file);
            // The manifest file itself is excluded, so the export's own obrovel.json never
            // becomes part of the build.
            if (string.Equals(rel, UpdateManifest.FileName, StringComparison.OrdinalIgnoreCase))
                continue;
            PathRules.Require(rel);

            using var stream = File.OpenRead(file);
            using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var chunks = new List<ManifestChunk>();

            void Store(string sha, ReadOnlySpan<byte> bytes)
            {
                // A chunk is written only when it is neither published nor already written in this
                // run. This way duplicate chunks, within a file or across files, are stored once.
                if (!published.TryGetValue(sha, out _) && !written.TryGetValue(sha, out _))
                    written[sha] = WriteObject(objectsRoot, sha, bytes);
                // The stored size is taken from this run when available, otherwise from published.
                // That gives each ManifestChunk the compressed size the download will cost.
                chunks.Add(new ManifestChunk(sha, bytes.Length, written.TryGetValue(sha, out var s) ? s : published[sha]));
            }

            Cut(stream, prm, (span, data) =>
            {
                whole.AppendData(data);
                Store(span.Sha256, data);
            });

            var total = stream.Length;
            files.Add(new ManifestFile(rel, total, Convert.ToHexStringLower(whole.GetHashAndReset()), chunks));
            log?.Invoke($"{rel}: {total / (1024.0 * 1024.0):0.0} MB, {chunks.Count} chunk(s)");
        }

        var manifest = new UpdateManifest
        {
            Version = version, CreatedUtc = DateTime.UtcNow.ToString("o"), Launch = launch,
            Chunking = prm, Files = files,
        };
        return (manifest, written.Count);
    }

    /// <summary>
    /// Cuts a file the way a build is cut; the updater cuts an installed file the same way to find
    /// the chunks it already has. Files under 8 MB are one chunk; an empty file gets no chunks but
    /// is still hashed and listed.
    /// </summary>
    public static void Cut(Stream stream, ChunkingParameters prm, Action<ChunkSpan, ReadOnlySpan<byte>> onChunk)
    {
        if (stream.Length < UpdateManifest.ChunkThreshold)
        {
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            if (data.Length > 0)
                onChunk(new ChunkSpan(0, data.Length, Hashing.Sha256Hex(data)), data);
        }
        else
            FastCdc.Chunk(stream, prm, onChunk);
    }

    private static long WriteObject(string root, string sha, ReadOnlySpan<byte> bytes)
    {
        var path = Path.Combine(root, UpdateManifest.ObjectPath(sha).Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var z = new ZLibStream(fs, CompressionLevel.Optimal))
            z.Write(bytes);
        // The returned value is the size of the zlib file on disk, not the input length. It is
        // read after the streams are disposed so the written size is final.
        return new FileInfo(path).Length;   // compressed size on disk
    }
}
