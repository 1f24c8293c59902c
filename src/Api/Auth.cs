/*
 * Device sign-in. The app asks the sign-in service for a device code, shows the short user code
 * and opens the approval page in the browser, then polls until the person approves there, the
 * code expires or the wait times out. The token (with its expiry and the developer right) is
 * kept in the app's preferences; Push reads it for every upload and the main screen shows the
 * minutes left.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Android.Content;
using LastWar.Collector.Security;

namespace LastWar.Collector.Api;

public static class Auth
{
    /// <summary>Failure codes RunAsync returns (shown with authFailFmt); an HTTP failure returns its status code.</summary>
    public const int Ok = 0, FailNetwork = 1, FailExpired = 2, FailTimeout = 3;
    const int MaxWaitSeconds = 900;

    public sealed class TokenInfo
    {
        public string AccessToken { get; init; } = "";
        public long ExpiresAtMs { get; init; }
        public bool Dev { get; init; }
    }

    sealed record CodeReply(
        [property: JsonPropertyName("device_code")] string DeviceCode,
        [property: JsonPropertyName("user_code")] string UserCode,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("interval")] double Interval);

    sealed record TokenReply(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] long ExpiresIn,
        [property: JsonPropertyName("dev")] bool Dev,
        [property: JsonPropertyName("error")] string? Error);

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static ISharedPreferences Prefs => Android.App.Application.Context.GetSharedPreferences("auth", FileCreationMode.Private)!;

    public static async Task<int> RunAsync(string apiBase, string webBase, string langCode, Action<string, string> onCode)
    {
        CodeReply? code;
        try
        {
            using var resp = await Http.PostAsJsonAsync(apiBase + "/auth/device/code", new { lang = langCode });
            if (!resp.IsSuccessStatusCode) return (int)resp.StatusCode;
            code = await resp.Content.ReadFromJsonAsync<CodeReply>();
            if (code == null) return FailNetwork;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return FailNetwork; }

        onCode(code.UserCode, $"{webBase}/{langCode}/device?code={Uri.EscapeDataString(code.UserCode)}");

        var deadline = DateTime.UtcNow.AddSeconds(Math.Min(code.ExpiresIn, MaxWaitSeconds));
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(code.Interval, 0.05)));
            try
            {
                using var resp = await Http.PostAsJsonAsync(apiBase + "/auth/device/token", new { device_code = code.DeviceCode });
                var reply = await resp.Content.ReadFromJsonAsync<TokenReply>();
                if (resp.IsSuccessStatusCode && !string.IsNullOrEmpty(reply?.AccessToken))
                {
                    Save(new TokenInfo
                    {
                        AccessToken = reply.AccessToken,
                        ExpiresAtMs = Java.Lang.JavaSystem.CurrentTimeMillis() + reply.ExpiresIn * 1000,
                        Dev = reply.Dev,
                    });
                    Dev.Restore();
                    return Ok;
                }
                if (reply?.Error == "expired_token" || reply?.Error == "access_denied") return FailExpired;
                if (resp.StatusCode != HttpStatusCode.BadRequest) return (int)resp.StatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        }
        return FailTimeout;
    }

    static void Save(TokenInfo t) => Prefs.Edit()!
        .PutString("token", t.AccessToken)!.PutLong("expiresAt", t.ExpiresAtMs)!.PutBoolean("dev", t.Dev)!.Apply();

    /// <summary>The saved token, or null when there is none or it has expired.</summary>
    public static TokenInfo? LoadToken()
    {
        var p = Prefs;
        var token = p.GetString("token", null);
        long exp = p.GetLong("expiresAt", 0);
        if (string.IsNullOrEmpty(token) || exp <= Java.Lang.JavaSystem.CurrentTimeMillis()) return null;
        return new TokenInfo { AccessToken = token, ExpiresAtMs = exp, Dev = p.GetBoolean("dev", false) };
    }

    /// <summary>Whole minutes the saved token has left, or null without a valid token.</summary>
    public static int? MinutesLeft()
    {
        var t = LoadToken();
        return t == null ? null : (int)((t.ExpiresAtMs - Java.Lang.JavaSystem.CurrentTimeMillis()) / 60_000);
    }
}
