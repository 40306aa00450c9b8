/*
 * Holds the launcher update's user-facing messages as string constants and formats them with the
 * current culture through Fmt. Three of them take a path in their {0} placeholder.
 */
using System.Globalization;

namespace App.Launcher;

internal static class Loc
{
    public const string UpdateDownloading = "Downloading launcher update";
    public const string UpdateSizeMismatch = "The downloaded package has the wrong size.";
    public const string UpdateVerifying = "Verifying launcher update";
    public const string UpdateVerifySha256 = "Checking SHA-256…";
    public const string UpdateHashMismatch = "The downloaded package has the wrong SHA-256 hash.";
    public const string UpdateNoManifest = "The package has no manifest.";
    public const string UpdateReleaseMismatch = "The package is not the release that the channel announced.";
    public const string UpdateLauncherMissing = "The package has no launcher executable.";
    public const string UpdateBadManifest = "The release channel is invalid.";
    public const string UpdateProtected = "The package would overwrite the updater's own files.";
    /// <summary>
    /// Callers supply the path of the failed file through Fmt as the {0} argument.
    /// </summary>
    public const string UpdateValidationFailed = "The package file {0} is missing or damaged.";
    public const string UpdateBadPath = "The package names an empty path.";
    public const string UpdateBadRelative = "The package path {0} leaves its folder.";
    public const string UpdateBadDisk = "The path {0} lies outside the install folder.";

    /// <summary>
    /// string.Format ignores arguments that the format never references, so a caller can pass a
    /// path to any message. A format that names {1} with only one argument throws FormatException.
    /// </summary>
    public static string Fmt(string format, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, format, args);
}
