using System.Text.Json;

namespace ElvaVik.Core;

/// <summary>The widget's own choices, kept as JSON beside the cookies.</summary>
public sealed class WidgetSettings
{
    private string path = "";

    /// <summary>The selected screen's ulid, or "all".</summary>
    public string? Screen { get; set; }

    public static WidgetSettings Load(string path)
    {
        WidgetSettings? settings = null;
        try
        {
            settings = JsonSerializer.Deserialize<WidgetSettings>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing or unreadable file starts from the defaults, as on a first launch.
        }
        settings ??= new WidgetSettings();
        settings.path = path;
        return settings;
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
