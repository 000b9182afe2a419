using System;
using System.Collections.Generic;
using System.IO;
namespace ObroVel.Update;

/// <summary>
/// One file of an install as last recorded: its path, size, SHA-256 and last write time.
/// </summary>
public sealed record InstalledFile(string Path, long Size, string Sha256, long WriteTicks);

/// <summary>
/// The recorded version may be null; Files lists each installed file as last recorded.
/// </summary>
public sealed record InstallState(string? Version, IReadOnlyList<InstalledFile> Files);
