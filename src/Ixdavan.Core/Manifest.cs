namespace Ixdavan.Core;

/// <summary>Запись манифеста. Пути относительные.</summary>
public sealed record RemoteFile(
    string ContentRoot,
    string SourceRelativePath,
    string TargetRelativePath,
    long Size,
    string Sha256,
    string? Os = null,
    bool Exec = false);

/// <summary>
/// Манифест сборки: версии и список файлов.
/// </summary>
public sealed record Manifest(
    string MinecraftVersion,
    string LoaderName,
    string LoaderVersion,
    long BuildNumber,
    List<RemoteFile> Files);
