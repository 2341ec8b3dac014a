/*
 * Keeps the desktop user settings in one in-memory snapshot that is read from a JSON file once, at
 * construction, and written back only when SaveAsync is called. The property getters and setters
 * touch only the snapshot, so a change is lost unless SaveAsync runs afterwards. A missing,
 * unreadable or malformed file leaves the defaults in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.Services;

/// <summary>
/// <see cref="IUserSettings"/> backed by a small JSON file under the
/// user’s application data directory.
/// </summary>
public sealed class JsonUserSettings : IUserSettings
{
    private readonly string _path;

    public JsonUserSettings()
        : this(DefaultPath())
    {
    }

    public JsonUserSettings(string path)
    {
        _path = path;
        // Runs inside the constructor, so the file is read once per instance, and later edits to
        // the file on disk are not seen.
        Load();
    }

    public string Path => _path;

    public AppTheme Theme
    {
        get => _snapshot.Theme;
        set => _snapshot.Theme = value;
    }

    public string HubUrl
    {
        get => _snapshot.HubUrl;
        set => _snapshot.HubUrl = value;
    }

    public string HubEmail
    {
        get => _snapshot.HubEmail;
        set => _snapshot.HubEmail = value;
    }

    public string CentralUrl
    {
        get => _snapshot.CentralUrl;
        set => _snapshot.CentralUrl = value;
    }

    public string CentralEmail
    {
        get => _snapshot.CentralEmail;
        set => _snapshot.CentralEmail = value;
    }

    public async Task SaveAsync()
    {
        // The default root is created by DefaultPath, but its "Singular" subfolder may not exist
        // yet, so it is created here before the first write.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        // Default options keep property names as declared, which matches the case-sensitive
        // default used by Load, and write Theme as its numeric value.
        var json = JsonSerializer.Serialize(
            _snapshot,
            new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_path, json);
    }

    private void Load()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_path);
            var loaded = JsonSerializer.Deserialize<Snapshot>(json);
            // A file holding the JSON literal null deserializes to null, and then the snapshot
            // from the field initializer is kept.
            if (loaded is not null)
            {
                _snapshot = loaded;
            }
        }
        catch
        {
            // keep defaults
        }
    }

    private static string DefaultPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        return System.IO.Path.Combine(root, "Singular", "settings.json");
    }

    /// <summary>
    /// Assigned before any constructor body runs, so Load starts from these defaults and keeps them
    /// when reading fails.
    /// </summary>
    private Snapshot _snapshot = new();

    private sealed class Snapshot
    {
        public AppTheme Theme { get; set; }

        public string? HubUrl { get; set; }

        public string? HubEmail { get; set; }

        public string? CentralUrl { get; set; }

        public string? CentralEmail { get; set; }
    }
}
