using System.Numerics;

namespace ObroVel.Update;

/// <summary>FastCDC content-defined chunking parameters (normalized chunking, level ±2).</summary>
public sealed record ChunkingParameters(int MinSize, int AvgSize, int MaxSize)
{
    public const string AlgorithmId = "fastcdc-gear64-kl1";
    public string Algorithm { get; init; } = AlgorithmId;

    // Largest chunk we will size an input buffer for. Upper bound (64 MB) only ensures a
    // corrupt manifest cannot force a giant allocation.
    public const int MaxAllowedChunkSize = 64 * 1024 * 1024;

    public static ChunkingParameters Default { get; } = new(256 * 1024, 1024 * 1024, 4096 * 1024);

    public void Validate()
    {
        if (Algorithm != AlgorithmId)
            throw new InvalidDataException($"Unsupported chunking algorithm '{Algorithm}' (expected {AlgorithmId}).");
        if (MinSize < 64 || AvgSize <= MinSize || MaxSize <= AvgSize || MaxSize > MaxAllowedChunkSize)
            throw new InvalidDataException(
                $"Invalid chunk sizes min={MinSize} avg={AvgSize} max={MaxSize}.");
        if (!BitOperations.IsPow2(AvgSize))
            throw new InvalidDataException($"Average chunk size {AvgSize} must be a power of two.");
    }
}
