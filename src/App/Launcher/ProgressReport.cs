namespace App.Launcher;

// Percent is null while the progress is unknown.
internal sealed record ProgressReport(string Title, string Detail, double? Percent = null);
