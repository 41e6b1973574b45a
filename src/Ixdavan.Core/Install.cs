namespace Ixdavan.Core;

/// <summary>Папка установки: выбор, папка по умолчанию, свободное место.</summary>
public static class Install
{
    /// <summary>Blank means the default folder; anything else must be a full path.</summary>
    public static string ResolveTarget(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return DefaultDir();
        dir = dir.Trim();
        if (!Path.IsPathFullyQualified(dir))
            throw new LauncherException("Укажите полный путь к папке установки");
        return Path.GetFullPath(dir);
    }

    /// <summary>
    /// Looked up from the nearest folder that exists, since a new install folder is made only
    /// when the sync starts. Null when the drive can't be read.
    /// </summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(path));
            while (dir is { Exists: false }) dir = dir.Parent;
            return dir is null ? null : new DriveInfo(dir.FullName).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public static string DefaultDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixdavan", "game");
}
