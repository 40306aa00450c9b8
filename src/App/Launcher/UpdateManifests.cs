namespace App.Launcher;

// The release channel's description of the newest package.
internal sealed class ReleaseInfo
{
    public string ReleaseId { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
}

// The manifest inside a package: every file it installs, with its size and hash.
internal sealed class ReleaseManifest
{
    public string ReleaseId { get; set; } = "";
    public List<ReleaseFile> Files { get; set; } = [];
}

internal sealed class ReleaseFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

// What is installed: the release id and its files, relative to the install folder.
internal sealed class InstalledManifest
{
    public string ReleaseId { get; set; } = "";
    public List<string> Files { get; set; } = [];
}

// Written before an install moves any file, so that it can be rolled back.
internal sealed class UpdateJournal
{
    public List<string> NewFiles { get; set; } = [];
    public List<string> OldFiles { get; set; } = [];
}
