namespace Ixdavan.Core;

/// <summary>Статус игрового сервера, как его показывают на лендинге.</summary>
public sealed record ServerStatus(bool Online, long? BuildNumber, string? MinecraftVersion, string? Loader);
