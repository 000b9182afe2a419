using System;
using System.IO;
using System.Linq;
namespace ObroVel.Update;

/// <summary>
/// Path safety for the manifest, which tells us which files to put on the player's computer. A file
/// whose advertised path says "/../" must never become a write into something outside the install
/// directory.
///
/// Every rule here is deliberately stricter than what Windows accepts: the manifest is the contract
/// between the build script and the launcher, and there is no reason for a destination to contain
/// anything a reviewer would not expect in a textbox.
/// </summary>
public static class PathRules
{
    public const string StateDirName = ".kl-install";

    private static readonly char[] Forbidden = "\\:*?\"<>|".ToCharArray();

    /// <summary>
    /// True if <paramref name="path"/> is a safe relative path the updater may write here:
    /// forward slashes only, no absolute/UNC paths, no drives, no empty/./.. components, no control
    /// or reserved DOS characters, no trailing dots or spaces ("a." and "a" are the *same file* on
    /// NTFS), and never the install metadata or anything inside it.
    /// </summary>
    public static bool IsValid(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 400)
            return false;
        if (path[0] == '/' || path[^1] == '/')          // leading '/' is an absolute or UNC target
            return false;
        if (path.IndexOfAny(Forbidden) >= 0)            // includes ':' – ADS and drive letter
            return false;
        foreach (var ch in path)
            if (char.IsControl(ch)) return false;
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0 || part == "." || part == "..") return false;
            if (part.EndsWith(' ') || part.EndsWith('.'))       // Windows drops trailing dots and spaces
                return false;
        }
        return !string.Equals(path.Split('/')[0], StateDirName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Throws if the path is anything a valid manifest could not contain.</summary>
    public static void Require(string path)
    {
        if (!IsValid(path))
            throw new InvalidDataException($"Unsafe or invalid manifest path '{path}'.");
    }

    /// <summary>
    /// Destination for a path from a manifest. Given the combination of Require + Combine + a
    /// StartsWith check, this is allowed to throw if it finds anything unexpected; it is not a place
    /// to be lenient.
    /// </summary>
    public static string Resolve(string root, string relativePath)
    {
        Require(relativePath);
        var rootFull = Path.GetFullPath(root);
        var joined = Path.GetFullPath(Path.Combine(rootFull,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        if (!joined.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException($"Path '{relativePath}' escapes the install directory.");
        return joined;
    }

    /// <summary>A manifest-style POSIX path (forward slashes) from a file system path under <paramref name="root"/>.</summary>
    public static string ToManifestPath(string root, string file)
        => Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
}

/// <summary>Where the client installs and where it looks for an update.</summary>
public static class UpdateConfig
{
    /// <summary>The only host the updater will talk to in a release.</summary>
    public const string LockedHost = "obrovel.example";

    /// <summary>
    /// Compiled in, so a copy of the updater taken from a release cannot be pointed elsewhere.
    /// </summary>
    public const string ReleaseManifestUrl =
        "https://obrovel.example/download/client/manifest.json";

    /// <summary>True only in a Debug build; the shipped build has it off.</summary>
    public const bool DebugBuild =
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>
    /// In a Debug build only, OBROVEL_MANIFEST_URL replaces the compiled-in URL, so a build can be
    /// pointed at a server on this machine; a release keeps the locked host.
    /// </summary>
    public static Uri ManifestUrl =>
        new(DebugBuild && Environment.GetEnvironmentVariable("OBROVEL_MANIFEST_URL") is { Length: > 0 } url ? url : ReleaseManifestUrl);

    public static string InstallDir => AppContext.BaseDirectory;

    /// <summary>
    /// Only the locked host over TLS on its default port is allowed, except loopback over http or
    /// https when the caller allows it.
    /// </summary>
    public static void RequireAllowedUrl(Uri url, bool allowLoopback)
    {
        var release = url.Scheme == Uri.UriSchemeHttps
                      && string.Equals(url.Host, LockedHost, StringComparison.OrdinalIgnoreCase)
                      && url.IsDefaultPort && string.IsNullOrEmpty(url.UserInfo);
        var loop = allowLoopback && url.IsLoopback && url.Scheme is "http" or "https";
        if (!release && !loop)
            throw new UpdateException(UpdateError.Invalid,
                $"Update URL '{url}' is not allowed (only https://{LockedHost}).");
    }
}
