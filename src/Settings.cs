/*
 * Keeps the user settings in one shared instance that is loaded lazily. The first read of Current
 * deserializes the JSON file in the local application data folder, and Save writes that same
 * instance back, indented, after creating the folder.
 */
using System.Text.Json;

namespace GarleBex;

/// <summary>User settings, kept as JSON in LocalApplicationData\TelsaNix\settings.json.</summary>
public sealed class Settings
{
    public int MinMB { get; set; } = 300;
    public bool OnlyAnomalies { get; set; }
    public List<string> Drives { get; set; } = [];
    public Dictionary<string, string> ServiceModes { get; set; } = [];
    public string Language { get; set; } = "auto";

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaNix", "settings.json");
    private static Settings? _current;
    /// <summary>
    /// The file is read once per process; later reads return the cached object until the private
    /// field is cleared.
    /// </summary>
    public static Settings Current => _current ??= Load();

    // A missing or unreadable file gives the defaults.
    private static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        // A failure here is logged as a warning and not thrown, so the values live only in memory.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.W("settings.json: " + ex.Message); }
    }
}
