/*
 * Records that mirror the sign-in and registration requests and answers, plus SessionFrom, which
 * turns an authentication answer into a Session for starting the game.
 */
namespace Ixdavan.Core;

public sealed record YggAgent(string Name, int Version);
public sealed record YggAuthRequest(YggAgent Agent, string Username, string Password, string? ClientToken, bool RequestUser);
public sealed record YggTokenRequest(string AccessToken, string? ClientToken);
public sealed record YggProfile(string? Id, string? Name);
public sealed record YggAuthResponse(string? AccessToken, string? ClientToken, YggProfile? SelectedProfile);
public sealed record ApiErrorBody(string? Error, string? ErrorMessage, string? Message);
public sealed record RegisterRequest(string Nickname, string Password, string Email, string Client);

/// <summary>Сессия после входа: токен, ник и UUID профиля.</summary>
public sealed record Session(string AccessToken, string Nickname, string Uuid);

public sealed partial class AuthClient
{
    /// <summary>An answer without a token or a selected profile can't start a game.</summary>
    internal static Session SessionFrom(YggAuthResponse r)
    {
        // The id and name must both be non-empty; a profile with Id "" throws even when a token is
        // present.
        if (string.IsNullOrEmpty(r.AccessToken) || r.SelectedProfile is not { Id: { Length: > 0 } id, Name: { Length: > 0 } name })
            throw new LauncherException("Сервер не выдал сессию — попробуйте войти ещё раз");
        // The profile's Name becomes Nickname and its Id becomes Uuid, in that argument order.
        return new Session(r.AccessToken, name, id);
    }
}
