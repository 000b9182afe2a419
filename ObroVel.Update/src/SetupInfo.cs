/*
 * Holds the chosen shortcut options and an optional install time string.
 */
namespace ObroVel.Update;

public sealed record SetupInfo(bool DesktopShortcut, bool StartMenu, string? InstalledUtc = null);
