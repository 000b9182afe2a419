namespace ObroVel.Update;

/// <summary>
/// Phase/byte integer progress.
/// </summary>
public sealed record UpdateProgress(string Phase, long Done, long Total);
