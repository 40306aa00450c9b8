namespace AppStrings;

internal static class LauncherMessages
{
    // The search pattern that matches every file.
    public static string g() => "*";

    // The name of the bootstrapper's single-instance mutex.
    public static string GetString2() => "TheLastKingdom.Bootstrapper.SingleInstance";
}
