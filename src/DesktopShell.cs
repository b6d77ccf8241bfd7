using System.Diagnostics;

namespace FenveTra.Desktop;

/// <summary>
/// Opens a URL or a document with the system's default program. Windows does it through the shell;
/// Mono finds xdg-open but does not start it that way, so on Unix xdg-open is started directly.
/// </summary>
public static class DesktopShell
{
    public static void Open(string target)
        => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(target) { UseShellExecute = true });
}
