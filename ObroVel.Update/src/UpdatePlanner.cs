namespace ObroVel.Update;

/// <summary>A chunk already present in a local file.</summary>
public readonly record struct LocalChunk(string Path, long Offset, int Length);

/// <summary>A changed target file and the chunks available locally, keyed by chunk id.</summary>
public sealed record FilePlan(
    ManifestFile File,
    IReadOnlyDictionary<string, LocalChunk> Local);

/// <summary>
/// Outcome of planning an update against a target manifest.
/// </summary>
public sealed record UpdatePlan(
    UpdateManifest Target,
    IReadOnlyList<FilePlan> Changed,
    IReadOnlyList<ManifestChunk> Download,
    IReadOnlyList<string> Delete,
    IReadOnlyList<InstalledFile> Unchanged)
{
    /// <summary>Total stored bytes of all chunks to download.</summary>
    public long DownloadBytes => Download.Sum(c => c.Stored);

    /// <summary>True when nothing changes and nothing is deleted.</summary>
    public bool UpToDate => Changed.Count == 0 && Delete.Count == 0;
}
