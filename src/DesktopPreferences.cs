using System.Text.Json;

namespace FenveTra.Desktop;

/// <summary>
/// The user's local preferences on this computer: a JSON file in the user's local application data
/// (FenveTra folder, beside the conversation history and the local journal).
/// </summary>
public sealed class DesktopPreferences
{
    /// <summary>The themes the settings page offers; the first one is the default.</summary>
    public static IReadOnlyList<string> ThemeNames { get; } = Array.AsReadOnly(new[] { "Clair", "Sombre" });

    /// <summary>A file over 64 KB is treated as absent rather than parsed.</summary>
    private const long MaxFileBytes = 64 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private string _path = PathIn(null);

    /// <summary>Identifies this computer at sign-in; created once, then kept across runs.</summary>
    public Guid DeviceId { get; set; }

    public string Theme { get; set; } = ThemeNames[0];

    /// <summary>Null or empty: the Windows default voice.</summary>
    public string? SpeechVoiceName { get; set; }

    /// <summary>Reading speed, 1.0 being normal (the settings page offers 0.5 to 2).</summary>
    public double SpeechRate { get; set; } = 1.0;

    /// <summary>
    /// A missing, unreadable or corrupt file gives the defaults with a new DeviceId; an unknown
    /// theme falls back to the default one.
    /// </summary>
    public static DesktopPreferences Load(string? directory = null)
    {
        var path = PathIn(directory);
        DesktopPreferences? preferences = null;
        try
        {
            var file = new FileInfo(path);
            if (file.Exists && file.Length <= MaxFileBytes)
            {
                preferences = JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(path), JsonOptions);
            }
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
        preferences ??= new DesktopPreferences();
        preferences._path = path;
        if (preferences.DeviceId == Guid.Empty) preferences.DeviceId = Guid.NewGuid();
        if (!ThemeNames.Contains(preferences.Theme)) preferences.Theme = ThemeNames[0];
        return preferences;
    }

    /// <summary>Writes the whole file through a temporary sibling; a failure throws to the caller.</summary>
    public void Save()
    {
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions));
            if (File.Exists(_path)) File.Replace(temporary, _path, null);
            else File.Move(temporary, _path);
        }
        finally
        {
            try
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static string PathIn(string? directory)
        => Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenveTra"), "preferences.json");
}
