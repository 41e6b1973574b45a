/*
 * Holds the launcher's user settings and stores them as JSON through a source-generated context.
 * Load falls back to defaults when reading or parsing fails. Save writes to a temporary file and
 * then moves it over the target. Validate checks the memory, window and Java path values it is
 * given. The engine choice is stored as a string and exposed as an enum.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixdavan.Core;

public enum Engine { Horizon, Java }

public sealed class Settings
{
    /// <summary>
    /// Uses the first three parts of the assembly version, or "0.0.0" when the assembly has none.
    /// </summary>
    public static string Version { get; } =
        typeof(Settings).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Only EngineName is serialized. Any value other than "Java", in any case, reads as Horizon.
    /// </summary>
    [JsonIgnore] public Engine Engine { get => string.Equals(EngineName, "Java", StringComparison.OrdinalIgnoreCase)
                                        ? Engine.Java : Engine.Horizon;
                                        set => EngineName = value.ToString(); }

    public string? GameDir { get; set; }
    public string? AccessToken { get; set; }
    /// <summary>
    /// Every new instance gets a fresh 32-hex-digit GUID, and Load keeps it when the file has no
    /// value for this property.
    /// </summary>
    public string? ClientToken { get; set; } = Guid.NewGuid().ToString("N");
    public string? Nickname { get; set; }
    public string? Uuid { get; set; }
    public int MinMemoryMb { get; set; } = 1024;
    public int MaxMemoryMb { get; set; } = 4096;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public string? JavaPath { get; set; }
    public bool ConnectToServer { get; set; } = true;
    public bool CloseOnLaunch { get; set; }
    [JsonPropertyName("engine")] public string EngineName { get; set; } = "Horizon";

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixdavan", "launcher.json");

    public static void Validate(int minMemoryMb, int maxMemoryMb, int width, int height, string? javaPath)
    {
        // For example, min 2048 with max 1024 fails, while min 512 with max 1024 passes.
        if (minMemoryMb < 512 || minMemoryMb > 65536 || maxMemoryMb < 1024 || maxMemoryMb > 65536 || minMemoryMb > maxMemoryMb)
        {
            throw new LauncherException("Память: минимум 512–65536 МБ, максимум 1024–65536 МБ, минимум не больше максимума");
        }
        if (width < 640 || width > 7680 || height < 480 || height > 4320)
        {
            throw new LauncherException("Размер окна: ширина 640–7680, высота 480–4320");
        }
        // An empty or blank Java path passes. Otherwise the trimmed path must be fully qualified
        // and name an existing file.
        if (!string.IsNullOrWhiteSpace(javaPath) && !(Path.IsPathFullyQualified(javaPath.Trim()) && File.Exists(javaPath.Trim())))
        {
            throw new LauncherException("Java: укажите полный путь к файлу java");
        }
    }

    public static Settings Load(string path)
    {
        // A file holding JSON null also gives defaults. Exceptions of other types still propagate.
        try { return JsonSerializer.Deserialize(File.ReadAllText(path), JsonCtx.Default.Settings) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        using (var f = new FileStream(tmp, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None }))
        {
            JsonSerializer.Serialize(f, this, JsonCtx.Default.Settings);
            // Flush(true) asks the OS to write the data to disk before the move replaces path.
            f.Flush(true);
        }
        // The move overwrites any existing settings file.
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// This is a shallow copy, but every property is a string, int or bool, so the copy shares no
    /// mutable state.
    /// </summary>
    public Settings Clone() => (Settings)MemberwiseClone();
}
