/*
 * Holds every piece of launcher text as a property or formatter that chooses English or German
 * through T, plus Bytes, which turns byte counts into MB or GB strings. The language is fixed once
 * from the UI culture when the class is first used. Number formatting in Bytes follows the current
 * culture separately, so the language and the decimal separator can differ.
 */
using ObroVel.Update;

namespace ObroVel.Launcher;

/// <summary>Launcher text, English and German, following the system's UI language.</summary>
static class Strings
{
    /// <summary>
    /// Evaluated once during type initialization, so a later change to CurrentUICulture does not
    /// switch the language. Any German culture, such as de-AT or de-CH, has the two-letter code de
    /// and selects German; every other culture gets English.
    /// </summary>
    public static readonly bool German = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
    /// <summary>
    /// Both arguments are built before the choice, so an interpolated formatter formats its
    /// arguments for both languages and then discards one result.
    /// </summary>
    static string T(string en, string de) => German ? de : en;

    /// <summary>
    /// The same text in both languages, so the language choice makes no difference here.
    /// </summary>
    public static string Tagline => T("CO-OP TRAIN SURVIVAL", "CO-OP TRAIN SURVIVAL");

    public static string Checking => T("Checking for updates…", "Suche nach Updates…");
    public static string Scanning => T("Verifying installed files…", "Prüfe installierte Dateien…");
    /// <summary>
    /// The version arrives as text and is inserted unchanged into either language.
    /// </summary>
    public static string Downloading(string v) => T($"Downloading update {v}…", $"Lade Update {v}…");
    public static string DownloadingGame(string v) => T($"Downloading ObroVel {v}…", $"Lade ObroVel {v}…");
    public static string Assembling => T("Unpacking update…", "Entpacke Update…");
    public static string Applying => T("Installing update…", "Installiere Update…");
    public static string Ready(string v) => T($"Ready to depart · version {v}", $"Bereit zur Abfahrt · Version {v}");
    public static string Starting => T("Starting ObroVel…", "Starte ObroVel…");

    public static string Offline => T("The update server is not reachable. Check your internet connection.",
        "Der Update-Server ist nicht erreichbar. Bitte Internetverbindung prüfen.");
    public static string GameRunning => T("ObroVel is running. Close the game to install the update.",
        "ObroVel läuft noch. Bitte das Spiel schließen, um das Update zu installieren.");
    public static string Invalid => T("The update could not be verified. Please try again later.",
        "Das Update konnte nicht verifiziert werden. Bitte später erneut versuchen.");
    /// <summary>
    /// why is inserted verbatim and is not translated.
    /// </summary>
    public static string Disk(string why) => T($"The update could not be written: {why}", $"Das Update konnte nicht geschrieben werden: {why}");

    public static string Play => T("PLAY", "SPIELEN");
    public static string Retry => T("Retry", "Erneut versuchen");
    public static string PlayOffline => T("Play installed version", "Installierte Version spielen");
    public static string Website => T("trainsurvival.example", "trainsurvival.example");
    public static string LauncherVersion(string v) => T($"Launcher {v}", $"Launcher {v}");

    // First run: choosing where to install.
    public static string InstallTitle => T("INSTALL OBROVEL", "OBROVEL INSTALLIEREN");
    /// <summary>
    /// size is expected already formatted; SetupWindow passes Bytes(InstallBytes(manifest)) here.
    /// </summary>
    public static string InstallLead(string v, string size) => T($"Version {v} · the launcher installs and updates the game ({size}).",
        $"Version {v} · der Launcher installiert das Spiel und hält es aktuell ({size}).");
    public static string InstallFolder => T("Install folder", "Installationsordner");
    public static string Browse => T("Browse…", "Durchsuchen…");
    public static string PickFolder => T("Choose where to install ObroVel", "Wähle, wohin ObroVel installiert wird");
    /// <summary>
    /// Validate uses this when free space is known and sufficient, and SpaceUnknown when free space
    /// could not be read.
    /// </summary>
    public static string Space(string need, string free) => T($"Required {need} · available {free}", $"Benötigt {need} · verfügbar {free}");
    public static string SpaceUnknown(string need) => T($"Required {need}", $"Benötigt {need}");
    /// <summary>
    /// Each value picks its own unit in Bytes, so a shortage can read 1.20 GB required with 900.0
    /// MB available.
    /// </summary>
    public static string NotEnoughSpace(string need, string free) => T($"Not enough free space: {need} required, {free} available.",
        $"Nicht genug freier Speicher: {need} benötigt, {free} verfügbar.");
    public static string DesktopShortcut => T("Desktop shortcut", "Desktop-Verknüpfung");
    public static string StartMenuEntry => T("Start menu entry", "Startmenü-Eintrag");
    public static string Install => T("INSTALL", "INSTALLIEREN");
    public static string Installing => T("Installing launcher…", "Installiere Launcher…");
    public static string BadFolder => T("Please choose a valid folder.", "Bitte einen gültigen Ordner wählen.");
    /// <summary>
    /// Shown by Validate when CheckTarget reports TargetProblem.ProgramFiles.
    /// </summary>
    public static string ProgramFilesFolder => T("This folder needs administrator rights. Please choose a folder in your user profile.",
        "Dieser Ordner erfordert Administratorrechte. Bitte einen Ordner im Benutzerprofil wählen.");
    public static string FolderNotEmpty => T("This folder is not empty. Please choose an empty or new folder.",
        "Dieser Ordner ist nicht leer. Bitte einen leeren oder neuen Ordner wählen.");
    /// <summary>
    /// why is inserted verbatim after the translated prefix.
    /// </summary>
    public static string InstallFailed(string why) => T($"Installation failed: {why}", $"Installation fehlgeschlagen: {why}");

    // Shortcuts and uninstall.
    public static string CreateShortcuts => T("Create shortcuts", "Verknüpfungen erstellen");
    public static string ShortcutsCreated => T("Shortcuts created", "Verknüpfungen erstellt");

    public static string UninstallTitle => T("UNINSTALL OBROVEL", "OBROVEL DEINSTALLIEREN");
    public static string UninstallLead(string dir) => T($"Removes ObroVel from {dir}, its shortcuts and the Windows apps entry.",
        $"Entfernt ObroVel aus {dir} sowie die Verknüpfungen und den Eintrag in den Windows-Apps.");
    public static string DeleteUserData => T("Also delete settings and saves", "Auch Einstellungen und Spielstände löschen");
    public static string Uninstall => T("UNINSTALL", "DEINSTALLIEREN");
    public static string Cancel => T("Cancel", "Abbrechen");
    public static string Close => T("Close", "Schließen");
    public static string Uninstalling => T("Removing ObroVel…", "Entferne ObroVel…");
    public static string Uninstalled => T("ObroVel has been removed. Thanks for riding along!", "ObroVel wurde entfernt. Danke fürs Mitfahren!");
    /// <summary>
    /// n is printed as given, and item(s) covers both singular and plural.
    /// </summary>
    public static string UninstalledLeftovers(int n) => T($"ObroVel has been removed; {n} item(s) could not be deleted (see the log).",
        $"ObroVel wurde entfernt; {n} Element(e) konnten nicht gelöscht werden (siehe Log).");
    public static string NotInstalledHere(string dir) => T($"ObroVel is not installed in {dir}.", $"ObroVel ist nicht in {dir} installiert.");
    public static string CloseGameFirst => T("ObroVel is running. Close the game first.",
        "ObroVel läuft noch. Bitte zuerst das Spiel schließen.");

    /// <summary>
    /// Each side is scaled on its own, so 600 MB out of 2 GB reads 600.0 MB / 2.00 GB.
    /// </summary>
    public static string Progress(long done, long total) => $"{Bytes(done)} / {Bytes(total)}";

    /// <summary>
    /// Values of 2^30 bytes or more are shown in GB with two decimals, and smaller values in MB
    /// (2^20 bytes) with one. For example, 1_610_612_736 gives 1.50 GB and 524_288_000 gives 500.0
    /// MB. CurrentCulture sets the decimal separator, so a German culture shows 1,50 GB, and
    /// negative counts fall into the MB branch.
    /// </summary>
    public static string Bytes(long b) => b >= 1_073_741_824
        ? (b / 1_073_741_824.0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " GB"
        : (b / 1_048_576.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
}
