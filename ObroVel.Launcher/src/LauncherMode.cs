/*
 * Defines three distinct internal modes: Play, Setup and Uninstall.
 */
namespace ObroVel.Launcher;

internal enum LauncherMode
{
    Play,
    Setup,
    Uninstall,
}
