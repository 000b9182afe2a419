namespace ObroVel.Update;

/// <summary>One chunk of an input: its offset, length and SHA-256 digest.</summary>
public readonly record struct ChunkSpan(long Offset, int Length, string Sha256);
