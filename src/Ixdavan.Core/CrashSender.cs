/*
 * Posts crash reports and exit notes as JSON to one server address and keeps a state object in the
 * crash folder that records finished files and any back-off. SendPendingAsync first sends the
 * saved exit notes and then the game's pending report files. SendExitAsync posts a note for one
 * game exit and saves it for a later pass if it can't be delivered. Every post goes through
 * PostAsync, which turns a network error or timeout into Retry. After any answer other than Retry,
 * Record clears the failure count and retryAt. A Retry answer hands the time to
 * CrashReports.Failed instead.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Ixdavan.Core;

/// <summary>Доставка отчётов о крашах и записок о выходе на сервер.</summary>
public sealed class CrashSender(HttpClient http, Uri url, string? accessToken, string? player, string userName)
{
    /// <summary>
    /// Saved exit notes go first, then the game's own reports. The first answer that asks for a
    /// retry ends the pass and pushes the next one back.
    /// </summary>
    public async Task<List<(string File, CrashOutcome Outcome)>> SendPendingAsync(string gameDir, DateTime nowUtc, bool force = false)
    {
        var tried = new List<(string File, CrashOutcome Outcome)>();
        // When reporting is off for this game folder, nothing is read or sent and the empty list
        // comes back.
        if (!CrashReports.Enabled(gameDir)) return tried;
        var dir = CrashReports.Dir(gameDir);
        var now = new DateTimeOffset(nowUtc).ToUnixTimeSeconds();
        var state = CrashReports.LoadState(dir);
        // retryAt is compared in Unix seconds, so a pass started before that moment sends nothing
        // unless force is set.
        if (!force && CrashReports.Num(state["retryAt"]) > now) return tried;

        foreach (var note in CrashReports.PendingExits(dir, nowUtc))
        {
            // The saved text is posted unchanged as the request body.
            var outcome = await PostAsync(await File.ReadAllTextAsync(note));
            // Exit notes are never added to tried, so a Retry here returns an empty list and
            // leaves both the note and every crash file for later.
            if (outcome.Result == CrashResult.Retry) { CrashReports.Failed(dir, now); return tried; }
            // The note is deleted and passed to Record without a name, so it leaves no done entry
            // but still ends the back-off.
            File.Delete(note);
            Record(dir, null, outcome, now);
        }
        foreach (var file in CrashReports.Pending(dir, state, nowUtc))
        {
            var name = Path.GetFileName(file);
            var bytes = await File.ReadAllBytesAsync(file);
            // The hash comes from the raw file bytes, taken before the user name is scrubbed and
            // the text is truncated.
            var text = CrashReports.Truncate(CrashReports.Scrub(Encoding.UTF8.GetString(bytes), userName));
            var outcome = await PostAsync(CrashReports.Body("crash", text, name, CrashReports.Sha256Hex(bytes), player, null));
            // The attempt is added before the Retry check, so the attempt that started a back-off
            // is the last element.
            tried.Add((name, outcome));
            if (outcome.Result == CrashResult.Retry) { CrashReports.Failed(dir, now); break; }
            Record(dir, name, outcome, now);
        }
        return tried;
    }

    /// <summary>An exit note that can't be delivered now is kept for the next pass.</summary>
    public async Task<CrashOutcome> SendExitAsync(string gameDir, int code, IReadOnlyList<LogLine> output, DateTime nowUtc, string? fileName)
    {
        var dir = CrashReports.Dir(gameDir);
        var now = new DateTimeOffset(nowUtc).ToUnixTimeSeconds();
        var text = CrashReports.Scrub(CrashReports.ExitText(code, output), userName);
        // A name that fails ValidFileName is never joined to the folder, so no file is read and
        // sha stays null.
        var path = fileName != null && CrashReports.ValidFileName(fileName) ? Path.Combine(dir, fileName) : null;
        var sha = path != null && File.Exists(path) ? CrashReports.Sha256Hex(await File.ReadAllBytesAsync(path)) : null;
        var body = CrashReports.Body("exit", text, fileName, sha, player, code);
        var outcome = await PostAsync(body);
        if (outcome.Result == CrashResult.Retry)
        {
            CrashReports.SaveExit(dir, body, nowUtc);
            CrashReports.Failed(dir, now);
        }
        else Record(dir, sha != null ? fileName : null, outcome, now);
        return outcome;
    }

    async Task<CrashOutcome> PostAsync(string body)
    {
        // The same token covers sending and reading the reply, so one timeout bounds the whole
        // exchange.
        using var cts = new CancellationTokenSource(CrashReports.RequestTimeout);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        if (accessToken != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            using var res = await http.SendAsync(req, cts.Token);
            return CrashReports.Classify((int)res.StatusCode, await res.Content.ReadAsStringAsync(cts.Token));
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // Only request failures and cancellations, including this timeout, become Retry; any
            // other exception reaches the caller.
            return new CrashOutcome(CrashResult.Retry, null, false, e.Message);
        }
    }

    /// <summary>A delivered or refused report is done: it is not sent again, and the back-off ends.</summary>
    static void Record(string dir, string? fileName, CrashOutcome o, long now) => CrashReports.UpdateState(dir, s =>
    {
        // Rejected is checked before Duplicate, so a rejected answer flagged as a duplicate is
        // still written as "rejected".
        if (fileName != null)
            CrashReports.Done(s)[fileName] = new JsonObject
            {
                ["result"] = o.Result == CrashResult.Rejected ? "rejected" : o.Duplicate ? "duplicate" : "sent",
                ["id"] = o.Id,
                ["at"] = now,
            };
        s["failures"] = 0;
        s["retryAt"] = 0;
    });
}
