/*
 * Sends Yggdrasil-style login, token validation and token invalidation to endpoints under the auth
 * base URL, and sends registration to the site's JSON API under a second base URL. Nickname and
 * password checks run locally before any request. Any failed response is read by ErrorOf and
 * turned into a LauncherException carrying a Russian user-facing message.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixdavan.Core;

/// <summary>Клиент ygg* и launcher/auth с переводом ошибок.</summary>
public sealed partial class AuthClient
{
    private readonly HttpClient _http;
    private readonly Uri _base, _siteBase;

    public AuthClient(HttpClient http, Uri baseUrl, Uri siteBaseUrl)
    {
        _http = http;
        _base = baseUrl;
        _siteBase = siteBaseUrl;
    }

    // ---------- Локальная валидация ----------
    public static void CheckNickname(string n)
    {
        // Letters and digits must also be below 128, which limits them to ASCII, so "Steve_1"
        // passes while a Cyrillic nickname or one with a hyphen throws.
        if (n.Length < 3 || n.Length > 16 ||
            !n.All(c => (char.IsLetterOrDigit(c) && c < 128) || c == '_'))
            throw new LauncherException("Ник: 3–16 символов, латиница, цифры и _");
    }

    public static void CheckPassword(string p)
    {
        if (p.Length < 6 || p.Length > 128)
            throw new LauncherException("Пароль: 6–128 символов");
    }

    // ---------- Перевод ошибок ----------
    internal static string Translate(string raw)
    {
        var m = raw.ToLowerInvariant();
        // Rules are checked in order and the first match wins, so "Invalid nickname, already
        // taken" gives the wrong-credentials text, while "Nickname already exists" gives the
        // nickname-taken text.
        if (m.Contains("invalid") && (m.Contains("password") || m.Contains("credential") || m.Contains("nickname")))
            return "Неверный ник или пароль";
        if (m.Contains("too many"))
            return "Слишком много попыток, попробуйте позже";
        if (m.Contains("banned"))
            return "Аккаунт заблокирован: " + raw;
        if (m.Contains("already") || m.Contains("taken") || m.Contains("exists"))
            return "Этот ник уже занят";
        // Text that matches no rule is shown as the server sent it.
        return raw;
    }

    private static async Task<LauncherException> ErrorOf(HttpResponseMessage res, CancellationToken ct)
    {
        var body = await res.Content.ReadAsStringAsync(ct);
        try
        {
            var e = JsonSerializer.Deserialize<ApiErrorBody>(body, JsonCtx.Default.ApiErrorBody);
            // Fields are tried as ErrorMessage, then Message, then Error, and null or empty values
            // are skipped.
            var text = new[] { e?.ErrorMessage, e?.Message, e?.Error }.FirstOrDefault(s => !string.IsNullOrEmpty(s));
            if (text != null) return new LauncherException(Translate(text));
        }
        catch (JsonException) { /* не JSON */ }
        // This is reached when the body is not JSON or carries no message. A 429 maps to the
        // rate-limit text, and other codes give, for example, "Сервер ответил 500".
        return (int)res.StatusCode == 429
            ? new LauncherException("Слишком много попыток, попробуйте позже")
            : new LauncherException($"Сервер ответил {(int)res.StatusCode}");
    }

    // ---------- Yggdrasil ----------
    public async Task<Session> AuthenticateAsync(
        string nickname, string password, string clientToken, CancellationToken ct = default)
    {
        CheckNickname(nickname);
        // Login rejects only an empty password or one over 128 characters, not one under the
        // 6-character minimum that registration enforces.
        if (password.Length is 0 or > 128) throw new LauncherException("Введите пароль");
        var req = new YggAuthRequest(new YggAgent("Minecraft", 1), nickname, password, clientToken, false);
        using var res = await _http.PostAsJsonAsync(new Uri(_base, "authserver/authenticate"),
            req, JsonCtx.Default.YggAuthRequest, ct);
        // The body is read inside ErrorOf before the using statement disposes the response.
        if (!res.IsSuccessStatusCode) throw await ErrorOf(res, ct);
        var resp = await res.Content.ReadFromJsonAsync(JsonCtx.Default.YggAuthResponse, ct)
                   ?? throw new LauncherException("Пустой ответ сервера");
        return SessionFrom(resp);
    }

    public async Task<bool> ValidateAsync(string accessToken, string clientToken,
                                          CancellationToken ct = default)
    {
        using var res = await _http.PostAsJsonAsync(new Uri(_base, "authserver/validate"),
            new YggTokenRequest(accessToken, clientToken), JsonCtx.Default.YggTokenRequest, ct);
        // Any non-success status means the token is not valid, but network errors still propagate
        // as exceptions.
        return res.IsSuccessStatusCode;
    }

    public async Task InvalidateAsync(string accessToken, string clientToken)
    {
        // Every exception is swallowed and the response is ignored, so a failure leaves no trace,
        // and the call cannot be cancelled.
        try
        {
            using var res = await _http.PostAsJsonAsync(new Uri(_base, "authserver/invalidate"),
                new YggTokenRequest(accessToken, clientToken), JsonCtx.Default.YggTokenRequest);
        }
        catch { }   // best effort
    }

    // ---------- Сайтовый JSON-API ----------
    public async Task RegisterAsync(string nickname, string password, CancellationToken ct = default)
    {
        CheckNickname(nickname);
        CheckPassword(password);
        var req = new RegisterRequest(nickname, password, "", "ixdavan-launcher-cs/" + Settings.Version);
        using var res = await _http.PostAsJsonAsync(new Uri(_siteBase, "api/launcher/auth/register"),
            req, JsonCtx.Default.RegisterRequest, ct);
        if (!res.IsSuccessStatusCode) throw await ErrorOf(res, ct);
    }
}
