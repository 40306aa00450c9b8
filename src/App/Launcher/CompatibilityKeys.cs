namespace App.Launcher;

internal static class CompatibilityKeys
{
    // The installed manifest is written under this name and read back as GameUpdater's
    // PackageFileName, so both must stay equal.
    public const string InstalledManifestFileName = "launcher-package.json";
    // The manifest inside a package; it is not one of the package's listed files.
    public const string ReleaseManifestFileName = ".launcher-installed.json";
    public const string StagingDirectoryName = "staging";
    public const string RollbackDirectoryName = "rollback";
    public const string PayloadArchiveFileName = "package.zip";
    public const string PendingInstallMarkerFileName = "journal.json";
    public const string CompatibleLauncherName = "TLK_Launcher";
    public const string CompatibleLauncherVersion = "1.0";
    public const string UpdaterLogFileName = "updater-crash.log";
    public const string UiTimestampFormat = "yyyy-MM-dd HH:mm:ss";
}
