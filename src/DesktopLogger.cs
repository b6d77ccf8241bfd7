using System.Text;

namespace FenveTra.Desktop;

/// <summary>
/// Journal local : one text file in the user's local application data (FenveTra folder, beside the
/// conversation history). Logging never throws, since it is mostly called from catch blocks.
/// </summary>
public sealed class DesktopLogger
{
    /// <summary>
    /// Past 2 MB the journal is moved to the ".old" file (replacing the previous one), so at most
    /// two files are kept.
    /// </summary>
    private const long MaxFileBytes = 2 * 1024 * 1024;
    private static readonly Encoding NoBom = new UTF8Encoding(false);
    private readonly object _gate = new();
    private readonly string _path;

    public DesktopLogger(string? directory = null)
    {
        _path = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenveTra"), "desktop.log");
    }

    public void Info(string message) => Write("INFO", message, null);

    public void Error(Exception exception, string message) => Write("ERROR", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        var entry = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append(' ').Append(level).Append(' ').Append(message).AppendLine();
        if (exception is not null) entry.Append(exception).AppendLine();
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var file = new FileInfo(_path);
                if (file.Exists && file.Length > MaxFileBytes)
                {
                    var old = _path + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(_path, old);
                }
                File.AppendAllText(_path, entry.ToString(), NoBom);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unavailable local profile must not turn a handled error into a crash.
        }
    }
}
