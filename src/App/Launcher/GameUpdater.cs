using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Keys = App.Launcher.CompatibilityKeys;

namespace App.Launcher;

internal sealed partial class GameUpdater
{
    private const string ManifestUrl = "https://launcher-host.example/Launcher_WinUI/launcher-channel.json";
    internal const string TargetAppName = "TLK_Launcher.exe";
    private const string ProtectedProcessName = "TheLastKingdom.exe";
    private const string MetadataFileName = ".launcher-update";
    private const string PackageFileName = "launcher-package.json";
    private const string InstalledPackageFileName = ".launcher-installed.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    internal static string ExecutableDirectory =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    private string Work => Path.Combine(Root, MetadataFileName);

    private readonly string Root = ExecutableDirectory;

    public async Task<(string Name, bool Restart)> UpdateAsync(IProgress<ProgressReport> progress)
    {
        RecoverInterruptedInstall();

        var current = ReadMetadata<InstalledManifest>(Path.Combine(Root, PackageFileName));
        var installed = current ?? ReadMetadata<InstalledManifest>(Path.Combine(Root, Keys.InstalledManifestFileName));
        using var http = CreateClient();

        progress.Report(new ProgressReport("Checking launcher updates", "Loading manifest…"));

        var release = await http.GetFromJsonAsync<ReleaseInfo>(ManifestUrl).ConfigureAwait(false)
                      ?? throw new InvalidDataException("Manifest is empty.");
        ValidateRelease(release);

        if (installed == null || !string.Equals(installed.ReleaseId, release.ReleaseId, StringComparison.OrdinalIgnoreCase))
        {
            await ApplyAsync(release, current, progress).ConfigureAwait(false);
            return ("Update", true);
        }

        progress.Report(new ProgressReport("Up to date", "No new launcher update."));
        return ("Validated", false);
    }

    private async Task ApplyAsync(
        ReleaseInfo release,
        InstalledManifest? oldManifest,
        IProgress<ProgressReport> progress) 
    {
        Cleanup();

        var staging = Path.Combine(Work, Keys.StagingDirectoryName);
        var recoveryDirectory = Path.Combine(Work, Keys.RollbackDirectoryName);

        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(recoveryDirectory);

        progress.Report(new ProgressReport(Loc.UpdateDownloading, FormatSize(release.Size), 0));

        using var http = CreateClient();
        var zipPath = Path.Combine(Work, Keys.PayloadArchiveFileName);

        using (var response = await http
                   .GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead)
                   .ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();

            // The header length only drives the progress display; when it is absent the advertised
            // release size is used, and a value of zero or less leaves the percentage null.
            var total = response.Content.Headers.ContentLength ?? release.Size;

            await using var httpStream = await response.Content
                .ReadAsStreamAsync()
                .ConfigureAwait(false);

            await using (var fileStream = new FileStream(
                             zipPath,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.None,
                             131072,
                             true))
            {
                var buffer = new byte[131072];
                long downloaded = 0;
                int read;

                while ((read = await httpStream.ReadAsync(buffer)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read));

                    downloaded += read;

                    progress.Report(new ProgressReport(
                        Loc.UpdateDownloading,
                        $"{FormatSize(downloaded)} / {FormatSize(total)}",
                        total <= 0 ? null : downloaded * 100.0 / total));
                }
            }
        }

        // The size is checked against the release description, not the Content-Length header,
        // because the header may be missing or refer to compressed bytes when automatic
        // decompression is on.
        if (new FileInfo(zipPath).Length != release.Size)
            throw new InvalidDataException(Loc.UpdateSizeMismatch);

        progress.Report(new ProgressReport(Loc.UpdateVerifying, Loc.UpdateVerifySha256));

        var actualHash = await ComputeSha256Async(zipPath).ConfigureAwait(false);

        // Both sides are parsed from hex and compared in fixed time; a malformed hex string makes
        // the comparison false rather than throwing.
        if (!HashEquals(actualHash, release.Sha256))
            throw new InvalidDataException(Loc.UpdateHashMismatch);

        // Extraction runs only after the hash matches, so entry names from an unverified archive
        // are never turned into paths on disk.
        ExtractZip(zipPath, staging);

        var newManifest = ReadMetadata<ReleaseManifest>(Path.Combine(staging, Keys.ReleaseManifestFileName))
                         ?? throw new InvalidDataException(Loc.UpdateNoManifest);

        if (newManifest.ReleaseId != release.ReleaseId)
            throw new InvalidDataException(Loc.UpdateReleaseMismatch);

        EnsureStagedFiles(staging, newManifest);

        // A package without the launcher executable is rejected before anything in the install
        // directory is touched.
        if (!newManifest.Files.Any(file =>
                NormalizePackagePath(file.Path).Equals(
                    TargetAppName,
                    StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(Loc.UpdateLauncherMissing);
        }

        var newFiles = newManifest.Files
            .Select(file => NormalizePackagePath(file.Path))
            .ToList();

        var oldFiles = oldManifest?.Files ?? [];

        var sessionFile = Path.Combine(Work, Keys.PendingInstallMarkerFileName);

        var session = new UpdateJournal
        {
            NewFiles = newFiles,
            OldFiles = oldFiles
        };

        // The journal is written before any file is moved, so an interrupted install can later be
        // rolled back from it. WriteMetadata goes through a temporary file, so a crash never
        // leaves a half-written journal.
        WriteMetadata(sessionFile, session);

        try
        {
            // Old and new file lists are merged case-insensitively, so a file named in both is
            // backed up only once and its second move is never attempted.
            var filesToTouch = oldFiles
                .Concat(newFiles)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var relativePath in filesToTouch)
            {
                var source = SafeCombine(Root, NormalizePackagePath(relativePath));

                // Files listed in the old manifest may already be gone; missing files are skipped
                // rather than treated as errors.
                if (!File.Exists(source))
                    continue;

                var backup = SafeCombine(recoveryDirectory, NormalizePackagePath(relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);

                // Every existing target is moved into the rollback directory before any new file
                // arrives, so rollback can tell replaced files from added ones.
                File.Move(source, backup);
            }

            foreach (var file in newFiles)
            {
                var source = SafeCombine(staging, file);
                var destination = SafeCombine(Root, file);

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(source, destination);
            }

            // The installed manifest is written only after every file is in place; if the process
            // stops earlier, the release id on disk stays unchanged and the next check retries the
            // update.
            WriteMetadata(
                Path.Combine(Root, Keys.InstalledManifestFileName),
                new InstalledManifest
                {
                    ReleaseId = release.ReleaseId,
                    Files = newFiles
                });

            // Deleting the work directory also removes the journal, which marks the install as
            // complete.
            Directory.Delete(Work, true);
        }
        catch
        {
            // On any failure the new files are deleted and the backups moved back, then the work
            // folder with its journal is removed so the next check does not roll back again,
            // before the exception is rethrown to the caller.
            RollbackInstall(session, recoveryDirectory);
            Cleanup();
            throw;
        }
    }

    private void RecoverInterruptedInstall()
    {
        var sessionFile = Path.Combine(Work, Keys.PendingInstallMarkerFileName);

        // Without a journal there is nothing to undo, and any leftover staging or download data is
        // discarded.
        if (!File.Exists(sessionFile))
        {
            Cleanup();
            return;
        }

        var session = ReadMetadata<UpdateJournal>(sessionFile);

        if (session != null)
            RollbackInstall(session, Path.Combine(Work, Keys.RollbackDirectoryName));

        Cleanup();
    }

    private void Cleanup()
    {
        if (Directory.Exists(Work))
            Directory.Delete(Work, true);
    }

    private static HttpClient CreateClient() =>
        new(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        })
        {
            Timeout = TimeSpan.FromMinutes(15),
                DefaultRequestHeaders =
                {
                    UserAgent = { new ProductInfoHeaderValue(Keys.CompatibleLauncherName, Keys.CompatibleLauncherVersion) }
                }
        };

    private static void ValidateRelease(ReleaseInfo release)
    {
        // A SHA-256 digest is 32 bytes, so its hex form is exactly 64 characters. Only absolute
        // https URLs are accepted for the package.
        if (string.IsNullOrWhiteSpace(release.ReleaseId) || release.Size <= 0 || release.Sha256.Length != 64 ||
            !Uri.TryCreate(release.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException(Loc.UpdateBadManifest);
    }


    private static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);

        return Convert
            .ToHexString(await SHA256.HashDataAsync(stream))
            .ToLowerInvariant();
    }

    private static bool HashEquals(string actual, string expected)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(actual),
                Convert.FromHexString(expected));
        }
        catch
        {
            return false;
        }
    }

    private static string FormatSize(long bytes) => bytes >= 1024L * 1024L * 1024L
        ? $"{bytes / 1024.0 / 1024.0 / 1024.0:F1} GB"
        : $"{bytes / 1024.0 / 1024.0:F1} MB";

    private static void ExtractZip(string zip, string destination)
    {
        using var archive = ZipFile.OpenRead(zip);

        foreach (var entry in archive.Entries)
        {
            var normalized = NormalizePackagePath(entry.FullName);
            var full = SafeCombine(destination, normalized);

            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(full);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            entry.ExtractToFile(full);
        }
    }

    private static void EnsureStagedFiles(string staging, ReleaseManifest metadata)
    {
        foreach (var file in metadata.Files)
        {
            var normalized = NormalizePackagePath(file.Path);

            // These names are the updater's own metadata and work directory; a package is not
            // allowed to overwrite them.
            if (normalized.Equals(
                    MetadataFileName,
                    StringComparison.OrdinalIgnoreCase) ||

                normalized.Equals(
                    InstalledPackageFileName,
                    StringComparison.OrdinalIgnoreCase) ||

                normalized.Equals(
                    PackageFileName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(Loc.UpdateProtected);
            }

            var path = SafeCombine(staging, normalized);

            // Every listed file must exist in staging with the exact size and hash; files in the
            // archive that are not listed are never moved into place.
            if (!File.Exists(path) ||
                new FileInfo(path).Length != file.Size ||
                !HashEquals(ComputeSha256(path), file.Sha256))
            {
                throw new InvalidDataException(Loc.Fmt(Loc.UpdateValidationFailed, normalized));
            }
        }
    }

    private static T? ReadMetadata<T>(string path)
    {
        try
        {
            // Missing or unreadable JSON gives default, so a corrupt manifest is treated as no
            // installed release and leads to a full update.
            if (!File.Exists(path))
                return default;

            return JsonSerializer.Deserialize<T>(
                File.ReadAllText(path),
                JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    private static void WriteMetadata<T>(
        string path,
        T metadata)
    {
        var temp = path + ".tmp";

        File.WriteAllText(
            temp,
            JsonSerializer.Serialize(metadata, JsonOptions));

        // The overwriting move replaces the target in one step, so readers see either the old
        // content or the new, never a partial file.
        File.Move(temp, path, true);
    }

    private static string NormalizePackagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException(Loc.UpdateBadPath);

        // Leading separators are trimmed so that "/a/b" cannot become an absolute path; "."
        // segments are allowed but ".." segments are rejected.
        var normalized = path
            .Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);

        if (Path.IsPathRooted(normalized) ||
            normalized.Split(Path.DirectorySeparatorChar)
                .Any(part =>
                    part == "..")
        )
        {
            throw new InvalidDataException(Loc.Fmt(Loc.UpdateBadRelative, path));
        }

        return normalized;
    }

    private static string SafeCombine(
        string baseDirectory,
        string relativePath)
    {
        // The trailing separator keeps a sibling such as "C:\\Game2" from passing the prefix check
        // for "C:\\Game".
        var root = Path.GetFullPath(baseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;

        var fullPath = Path.GetFullPath(
            Path.Combine(root, relativePath));

        if (!fullPath.StartsWith(
                root,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                Loc.Fmt(Loc.UpdateBadDisk, relativePath));
        }

        return fullPath;
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);

        return Convert.ToHexString(
            SHA256.HashData(stream)).ToLowerInvariant();
    }

    private void RollbackInstall(
        UpdateJournal session,
        string recoveryDirectory)
    {
        // Removing every new file first means that files added by the update, with no backup, do
        // not remain after the rollback.
        foreach (var relativePath in session.NewFiles)
        {
            var installed = SafeCombine(
                Root,
                NormalizePackagePath(relativePath));

            if (File.Exists(installed))
                File.Delete(installed);
        }

        if (!Directory.Exists(recoveryDirectory))
            return;

        foreach (var source in Directory.GetFiles(
                     recoveryDirectory,
                     LauncherMessages.AllFilesPattern(),
                     SearchOption.AllDirectories))
        {
            var target = SafeCombine(
                Root,
                Path.GetRelativePath(recoveryDirectory, source));

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Overwrite is needed because a new file might be recreated between the deletion step
            // and this move.
            File.Move(source, target, true);
        }
    }

    public static void LogCrash(Exception ex)
    {
        try
        {
            var logPath = Path.Combine(ExecutableDirectory, Keys.UpdaterLogFileName);
            // Each crash overwrites the log, so only the most recent failure is kept; errors while
            // logging are swallowed so they cannot hide the original one.
            File.WriteAllText(logPath, DateTime.UtcNow.ToString(Keys.UiTimestampFormat) + Environment.NewLine + ex);
        }
        catch
        {
        }
    }
}
