using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

namespace NetProbe.App;

/// <summary>
/// Helper for admin privilege management
/// </summary>
public static class AdminHelper
{
    /// <summary>
    /// Check if currently running as administrator
    /// </summary>
    public static bool IsAdmin { get; } = CheckAdmin();

    private static bool CheckAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Under UAC, a filtered token reports false here even for members of Administrators.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Restart the application with elevated privileges
    /// </summary>
    public static void RestartAsAdmin()
    {
        try
        {
            var exePath = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
                return;

            // The runas verb only works through the shell, so UseShellExecute must stay true.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas"
            };

            System.Diagnostics.Process.Start(startInfo);
            // Reached only if Process.Start did not throw, so declining UAC keeps this instance
            // running.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        catch
        {
            // User declined UAC or other error
        }
    }
}
