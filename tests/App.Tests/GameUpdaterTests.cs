/*
 * Runs GameUpdater end to end. Each test builds a zip package and a channel entry with Publish,
 * then calls Update and inspects what ends up in Root: the installed files, the installed manifest
 * and whether the Work folder is left behind. The tests cover a clean install, a replacement, a
 * tampered channel or package, a move blocked mid-install, and a half-finished install described
 * by a journal file. Dispose removes every file a test may leave so the next test starts without
 * an install.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Launcher;
using Xunit;
using Keys = App.Launcher.CompatibilityKeys;

namespace App.Tests;

// The updater installs into the folder of the running executable, here the test output folder,
// and reads its channel from the update-host stand-in (stubs/update-host), which serves Site.
// The tests share both, so they stay in this one class and run one at a time.
public sealed class GameUpdaterTests : IDisposable
{
    /// <summary>
    /// Every Publish rewrites the channel file here, so the updater is only ever offered the most
    /// recently published release.
    /// </summary>
    private const string Site = "/tmp/launcher-host/site/Launcher_WinUI";
    private const string Launcher = "TLK_Launcher.exe";
    private static readonly string Root = AppContext.BaseDirectory;
    /// <summary>
    /// This is the updater's scratch folder inside Root. The tests read its absence as a finished
    /// update, and its rollback folder plus pending marker as an install stopped part-way.
    /// </summary>
    private static readonly string Work = Path.Combine(Root, ".launcher-update");

    [Fact]
    public async Task FirstReleaseIsInstalledAndTheNextCheckValidatesIt()
    {
        Publish("r1", [(Launcher, "v1"), ("old.txt", "old")]);

        // A fresh install returns the name "Update" and asks for a restart.
        Assert.Equal(("Update", true), await Update());
        Assert.Equal("v1", Read(Launcher));
        Assert.Equal("old", Read("old.txt"));
        Assert.Equal("r1", JsonSerializer.Deserialize<InstalledManifest>(Read(Keys.InstalledManifestFileName))!.ReleaseId);
        Assert.False(Directory.Exists(Work));

        // Checking again against the same release only validates it and asks for no restart.
        Assert.Equal(("Validated", false), await Update());
    }

    [Fact]
    public async Task SecondReleaseReplacesTheFirstAndRemovesItsOwnFiles()
    {
        Publish("r1", [(Launcher, "v1"), ("old.txt", "old")]);
        await Update();
        Publish("r2", [(Launcher, "v2"), ("new.txt", "new")]);

        Assert.Equal(("Update", true), await Update());
        Assert.Equal("v2", Read(Launcher));
        Assert.Equal("new", Read("new.txt"));
        // old.txt belonged only to r1, so installing r2 deletes it instead of leaving it behind.
        Assert.False(File.Exists(Path.Combine(Root, "old.txt")));
    }

    // Messages without {0} come out of Loc.Fmt unchanged.
    [Theory]
    [InlineData("size", Loc.UpdateSizeMismatch)]
    [InlineData("hash", Loc.UpdateHashMismatch)]
    [InlineData("path", Loc.UpdateBadRelative)]
    [InlineData("launcher", Loc.UpdateLauncherMissing)]
    [InlineData("http", Loc.UpdateBadManifest)]
    public async Task PackageThatFailsItsChecksIsRefusedAndChangesNothing(string fault, string message)
    {
        Publish("r1", [(Launcher, "v1")]);
        await Update();
        (string, string)[] files = fault switch
        {
            "path" => [(Launcher, "v2"), ("../escape.txt", "x")],
            "launcher" => [("other.exe", "v2")],
            _ => [(Launcher, "v2")]
        };
        // The tamper step edits the channel entry after the package is built. "size" makes it one
        // byte too large, "hash" replaces the hash and "http" downgrades the URL scheme. The path
        // and launcher faults change the package contents instead.
        Publish("r2", files, release =>
        {
            if (fault == "size") release.Size++;
            if (fault == "hash") release.Sha256 = new string('0', 64);
            if (fault == "http") release.Url = release.Url.Replace("https:", "http:");
        });

        var error = await Assert.ThrowsAsync<InvalidDataException>(Update);
        // Only UpdateBadRelative has a {0}, so the path appears in the expected text only for the
        // "path" case.
        Assert.Equal(Loc.Fmt(message, "../escape.txt"), error.Message);
        Assert.Equal("v1", Read(Launcher));
        Assert.False(File.Exists(Path.Combine(Root, "..", "escape.txt")));
        Assert.False(File.Exists(Path.Combine(Root, "other.exe")));
        // A refused package leaves the installed manifest still naming r1.
        Assert.Equal("r1", JsonSerializer.Deserialize<InstalledManifest>(Read(Keys.InstalledManifestFileName))!.ReleaseId);
    }

    [Fact]
    public async Task FailureWhileMovingIsRolledBackAndALaterCheckKeepsTheRestoredFiles()
    {
        Publish("r1", [(Launcher, "v1")]);
        await Update();
        // A file stands where release 2 needs a folder, so its last file cannot be moved in.
        File.WriteAllText(Path.Combine(Root, "blocker"), "");
        Publish("r2", [(Launcher, "v2"), ("new.txt", "new"), ("blocker/x.txt", "x")]);

        // ThrowsAnyAsync also accepts exceptions derived from IOException, which the failed move
        // may raise.
        await Assert.ThrowsAnyAsync<IOException>(Update);
        Assert.Equal("v1", Read(Launcher));
        Assert.False(File.Exists(Path.Combine(Root, "new.txt")));

        // Republishing r1 makes the channel match the restored install, so the next check
        // validates it instead of reinstalling.
        Publish("r1", [(Launcher, "v1")]);
        Assert.Equal(("Validated", false), await Update());
        Assert.Equal("v1", Read(Launcher));
    }

    [Fact]
    public async Task InstallLeftHalfWayIsRolledBackAtTheNextCheck()
    {
        Publish("r1", [(Launcher, "v1")]);
        await Update();
        // Release 2 stopped half-way: its files are in place and release 1's launcher is backed up.
        var rollback = Path.Combine(Work, Keys.RollbackDirectoryName);
        Directory.CreateDirectory(rollback);
        File.Move(Path.Combine(Root, Launcher), Path.Combine(rollback, Launcher));
        File.WriteAllText(Path.Combine(Root, Launcher), "v2");
        File.WriteAllText(Path.Combine(Root, "new.txt"), "new");
        File.WriteAllText(
            Path.Combine(Work, Keys.PendingInstallMarkerFileName),
            JsonSerializer.Serialize(new UpdateJournal { NewFiles = [Launcher, "new.txt"], OldFiles = [Launcher] }));

        // The check must restore v1 from the rollback folder, delete new.txt and remove Work
        // before it validates r1.
        Assert.Equal(("Validated", false), await Update());
        Assert.Equal("v1", Read(Launcher));
        Assert.False(File.Exists(Path.Combine(Root, "new.txt")));
        Assert.False(Directory.Exists(Work));
    }

    [Fact]
    public void LogCrashWritesTheTimeAndTheException()
    {
        GameUpdater.LogCrash(new InvalidOperationException("boom"));

        var log = File.ReadAllLines(Path.Combine(Root, Keys.UpdaterLogFileName));
        // The first log line must parse with UiTimestampFormat in the current culture. The second
        // must begin with the exception's type and message.
        Assert.True(DateTime.TryParseExact(log[0], Keys.UiTimestampFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out _));
        Assert.StartsWith("System.InvalidOperationException: boom", log[1]);
    }

    public void Dispose()
    {
        // File.Delete does nothing for a missing file, so this list can name every file that any
        // test might create.
        foreach (var name in new[] { Launcher, "old.txt", "new.txt", "blocker", Keys.InstalledManifestFileName, Keys.UpdaterLogFileName })
            File.Delete(Path.Combine(Root, name));
        if (Directory.Exists(Work))
            Directory.Delete(Work, true);
    }

    /// <summary>
    /// Each call uses a new GameUpdater, and its progress reports are discarded.
    /// </summary>
    private static Task<(string Name, bool Restart)> Update() =>
        new GameUpdater().UpdateAsync(new Progress<ProgressReport>());

    private static string Read(string name) => File.ReadAllText(Path.Combine(Root, name));

    /// <summary>
    /// Produces lowercase hex, 64 characters long.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    // Packs the files with their manifest into Site/<id>.zip and points the channel at it.
    private static void Publish(string releaseId, (string Path, string Text)[] files, Action<ReleaseInfo>? tamper = null)
    {
        Directory.CreateDirectory(Site);
        var zipPath = Path.Combine(Site, releaseId + ".zip");
        var manifest = new ReleaseManifest { ReleaseId = releaseId };
        // ZipFile.Open in Create mode fails on an existing file, so the old zip is deleted first;
        // this lets r1 be republished.
        File.Delete(zipPath);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var (path, text) in files)
            {
                var data = Encoding.UTF8.GetBytes(text);
                // The size and hash come from the exact bytes written to the entry.
                manifest.Files.Add(new ReleaseFile { Path = path, Size = data.Length, Sha256 = Sha256(data) });
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(data);
            }
            using var manifestEntry = zip.CreateEntry(Keys.ReleaseManifestFileName).Open();
            JsonSerializer.Serialize(manifestEntry, manifest);
        }

        // The channel's size and hash describe the whole zip, not the files inside it.
        var package = File.ReadAllBytes(zipPath);
        var release = new ReleaseInfo
        {
            ReleaseId = releaseId,
            Size = package.Length,
            Sha256 = Sha256(package),
            Url = $"https://launcher-host.example/Launcher_WinUI/{releaseId}.zip"
        };
        // Tamper runs after the true values are set, so the channel misdescribes a package that is
        // itself intact.
        tamper?.Invoke(release);
        File.WriteAllText(Path.Combine(Site, "launcher-channel.json"), JsonSerializer.Serialize(release));
    }
}
