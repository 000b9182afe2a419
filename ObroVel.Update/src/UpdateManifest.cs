using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace ObroVel.Update;

/// <summary>
/// The client's manifest – the contract between the build script and the launcher.
///
/// The shape of this file: schema 1, one product ("obrovel-client-windows"), one channel
/// ("live"). Everything unknown is ignored on read, so an old launcher survives the day the manifest
/// gains its first new feature.
/// </summary>
public sealed partial record UpdateManifest
{
    public int Schema { get; init; } = 1;
    public string Product { get; init; } = ProductName;   // always obrovel-client-windows
    public string Channel { get; init; } = ChannelName;   // always live
    public string Version { get; init; } = "";
    public string? CreatedUtc { get; init; }
    public string Launch { get; init; } = "";             // relative path of the executable
    public ChunkingParameters Chunking { get; init; } = ChunkingParameters.Default;
    public IReadOnlyList<ManifestFile> Files { get; init; } = Array.Empty<ManifestFile>();

    /// <summary>The product id on a build of this launcher, and the only one it will accept.</summary>
    public const string ProductName = "obrovel-client-windows";

    /// <summary>The channel on a build of this launcher, and the only one it will accept.</summary>
    public const string ChannelName = "live";

    /// <summary>The manifest's name inside an install (and at the root of any local client source).</summary>
    public const string FileName = "obrovel.json";

    /// <summary>
    /// The reader for a manifest this side of a fetch – the launcher's copy. Unknown properties are
    /// skipped: the day the manifest gains a field, an old UI reads the ones it knows about and works,
    /// unchanged.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        WriteIndented = true
    };

    /// <summary>The most we will download as the manifest: 16 MiB.</summary>
    public const long MaxManifestBytes = 16L << 20;

    /// <summary>The most any single entry of the build may be.</summary>
    public const long MaxFileBytes = 16L << 30;

    /// <summary>From how large a file up it is split into chunks.</summary>
    public const long ChunkThreshold = 8L << 20;

    /// <summary>Letters, digits, dots, dashes and plus signs – no path, no separator.</summary>
    [GeneratedRegex("^[A-Za-z0-9.\\-+]{1,64}$")]
    public static partial Regex VersionPattern();

    /// <summary>Where each file lives in the index's object store.</summary>
    public static string ObjectPath(string sha256) => "objects/" + sha256[..2] + "/" + sha256;

    /// <summary>Parses and validates one manifest. Whole document or nothing.</summary>
    public static UpdateManifest Parse(ReadOnlySpan<byte> utf8)
    {
        // A leading UTF-8 byte order mark is removed first, so a manifest saved with one still
        // parses instead of failing as invalid JSON.
        if (utf8.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) utf8 = utf8[3..];

        UpdateManifest? m;
        try { m = JsonSerializer.Deserialize<UpdateManifest>(utf8, Json); }
        catch (JsonException ex) { throw new UpdateException(UpdateError.Invalid, "Manifest is not valid JSON: " + ex.Message, ex); }

        // The JSON literal null deserializes to a null record rather than throwing, so it is
        // rejected here.
        if (m == null) throw Bad("empty manifest");

        // Only schema 1 of this launcher's own product and channel is accepted; anything else is
        // refused rather than read partially.
        if (m.Schema != 1 || m.Product != ProductName || m.Channel != ChannelName)
            throw Bad($"unsupported manifest (schema {m.Schema}, product '{m.Product}', channel '{m.Channel}')");
        if (!VersionPattern().IsMatch(m.Version)) throw Bad("invalid version");
        try { m.Chunking.Validate(); }
        catch (InvalidDataException ex) { throw Bad(ex.Message); }
        // A build needs between 1 and 50000 entries; an empty list is as invalid as a missing one.
        if (m.Files == null || m.Files.Count > 50000 || m.Files.Count == 0) throw Bad("invalid file list");

        // Paths are compared ignoring case because "A.exe" and "a.exe" are the same file on
        // Windows, so both would count as one destination.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            if (f == null || !PathRules.IsValid(f.Path) || !Hashing.IsSha256Hex(f.Sha256) ||
                f.Size < 0 || f.Size > MaxFileBytes || f.Chunks == null)
                throw Bad("invalid entry '" + f?.Path + "'");
            // No entry may carry the manifest's own file name, so the build can never overwrite
            // the install's copy of the manifest.
            if (string.Equals(f.Path, FileName, StringComparison.OrdinalIgnoreCase) || !seen.Add(f.Path))
                throw Bad("reserved or duplicate path '" + f.Path + "'");
            long sum = 0;
            foreach (var c in f.Chunks)
            {
                // A chunk is at most 64 MiB, and its stored size may be at most twice its size
                // plus 1024. For example, a 1000-byte chunk may be stored in up to 3024 bytes.
                if (c == null || !Hashing.IsSha256Hex(c.Sha256) || c.Size < 0 ||
                    c.Size > ChunkingParameters.MaxAllowedChunkSize || c.Stored < 0 || c.Stored > (long)c.Size * 2 + 1024)
                    throw Bad("invalid chunk in '" + f.Path + "'");
                sum += c.Size;
            }
            // The chunk sizes must add up exactly to the file size, so chunks of 3 and 5 bytes
            // need Size 8. Only an empty file may have no chunks.
            if (sum != f.Size || (f.Size > 0 && f.Chunks.Count == 0))
                throw Bad("chunks of '" + f.Path + "' do not add up");
        }
        // The launch path must match an entry, and it is matched ignoring case like the duplicate
        // check.
        if (!seen.Contains(m.Launch)) throw Bad("launch executable is not part of the build");
        return m;
    }

    private static UpdateException Bad(string why)
        => new(UpdateError.Invalid, "Manifest rejected: " + why);

    /// <summary>The manifest as JSON, written with the same options it is read with.</summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Every chunk the build references – the download's unit of work when updating.</summary>
    public IEnumerable<ManifestChunk> AllChunks => Files.SelectMany(f => f.Chunks);
}

public sealed record ManifestFile(string Path, long Size, string Sha256, IReadOnlyList<ManifestChunk> Chunks);
public sealed record ManifestChunk(string Sha256, int Size, long Stored);
