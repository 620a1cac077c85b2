using System;
using System.IO;
using System.Text.Json;

namespace ElneTix.Services;

/// <summary>
/// JSON settings persistence service.
/// Stores each setting as a separate JSON file in %LOCALAPPDATA%\ElneTix\.
/// </summary>
public class SettingsService : IService
{
    private readonly string _baseDirectory;
    private readonly JsonSerializerOptions _jsonOptions;

    public SettingsService()
    {
        _baseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElneTix");

        // These options are shared by Load and Save, so files are camelCase on disk and load back
        // through the same naming policy.
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    public void Initialize()
    {
        try
        {
            Directory.CreateDirectory(_baseDirectory);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create settings directory");
        }
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Loads a setting from a JSON file.
    /// Returns defaultValue if file doesn't exist or deserialization fails.
    /// </summary>
    public T Load<T>(string key, T defaultValue = null) where T : class
    {
        // key becomes part of the file name unchanged, so it must be a valid file name. A key with
        // path separators resolves outside the base folder.
        string filePath = Path.Combine(_baseDirectory, $"{key}.json");
        if (!File.Exists(filePath))
        {
            return defaultValue;
        }

        try
        {
            string json = File.ReadAllText(filePath);
            var result = JsonSerializer.Deserialize<T>(json, _jsonOptions);
            // A file containing the JSON literal null deserializes to null, which also falls back
            // to defaultValue.
            return result ?? defaultValue;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, $"Failed to load settings: {key}");
            return defaultValue;
        }
    }

    /// <summary>
    /// Saves a setting to a JSON file.
    /// Returns true on success, false on failure.
    /// </summary>
    public bool Save<T>(string key, T value) where T : class
    {
        string filePath = Path.Combine(_baseDirectory, $"{key}.json");
        try
        {
            // The folder is recreated here in case Initialize failed or the folder was removed.
            Directory.CreateDirectory(_baseDirectory);
            string json = JsonSerializer.Serialize(value, _jsonOptions);
            // The file is overwritten in place. If the write is interrupted, a truncated file can
            // be left, and Load then returns the default value.
            File.WriteAllText(filePath, json);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Failed to save settings: {key}");
            return false;
        }
    }

    /// <summary>
    /// Checks if a settings file exists.
    /// </summary>
    public bool Exists(string key)
    {
        return File.Exists(Path.Combine(_baseDirectory, $"{key}.json"));
    }

    /// <summary>
    /// Deletes a settings file.
    /// Returns true on success, false on failure.
    /// </summary>
    public bool Delete(string key)
    {
        string filePath = Path.Combine(_baseDirectory, $"{key}.json");
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            // A missing file still counts as success, so deleting twice is harmless.
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Failed to delete settings: {key}");
            return false;
        }
    }
}
