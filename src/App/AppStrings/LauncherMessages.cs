namespace AppStrings;

internal static class LauncherMessages
{
    // The search pattern that matches every file.
    public static string AllFilesPattern() => "*";

    // The name of the bootstrapper's single-instance mutex.
    public static string SingleInstanceMutexName() => "TheLastKingdom.Bootstrapper.SingleInstance";
}
