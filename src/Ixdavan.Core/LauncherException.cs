/*
 * Wraps failures in a message that can be shown to the player, plus a flag for network trouble;
 * From converts any caught exception into this form, keeping the original as the inner exception.
 */
namespace Ixdavan.Core;

/// <summary>Ошибка, которую можно показать игроку как есть.</summary>
public sealed class LauncherException(string message, bool isNetwork = false, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>Сеть легла — клиент всё равно может играть без проверки.</summary>
    public bool IsNetwork { get; } = isNetwork;

    /// <summary>
    /// Arms are tested top-down, so order matters: an HttpRequestException with a status code (e.g.
    /// 404 gives the message with 404, not network) must come before the bare one. A
    /// TaskCanceledException whose token was not cancelled counts as no response and must precede
    /// OperationCanceledException, its base type.
    /// </summary>
    public static LauncherException From(Exception e) => e switch
    {
        LauncherException ex => ex,
        HttpRequestException { StatusCode: { } code } ex
            => new LauncherException($"Сервер ответил {(int)code}", false, ex),
        HttpRequestException ex
            => new LauncherException("Нет связи с сервером", true, ex),
        TaskCanceledException { CancellationToken.IsCancellationRequested: false } ex
            => new LauncherException("Сервер не отвечает", true, ex),
        OperationCanceledException ex
            => new LauncherException("Отменено", false, ex),
        UnauthorizedAccessException ex
            => new LauncherException($"Нет доступа к папке: {ex.Message}", false, ex),
        IOException ex
            => new LauncherException($"Ошибка диска: {ex.Message}", false, ex),
        _ => new LauncherException(e.Message, false, e),
    };
}
