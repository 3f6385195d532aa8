using System.Net;
using System.Text;
using System.Text.Json;
using JalriTix.Core.Crash;
using JalriTix.Core.Online;
using JalriTix.Core.Survey;
using JalriTix.Core.Versioning;

namespace JalriTix;

/// <summary>
/// HTTP to the server the settings name, as the delegates the Core senders and the update check take:
/// <see cref="PostCrash"/> for <see cref="CrashSender"/>, <see cref="SendSurvey"/> and <see cref="DeleteSurvey"/> for
/// <see cref="SurveySender"/>, <see cref="PutProfileStats"/> and <see cref="DeleteProfileStats"/> for
/// <see cref="ProfileStatsSender"/>, <see cref="Feed"/> and <see cref="Changelog"/> for the update check.
/// There is no default address: with no server set, every call throws an <see cref="InvalidOperationException"/> saying
/// so (the crash and survey senders count it as a failed try, so run them only when a server is set).
/// </summary>
/// <param name="server">The server's base address, e.g. <c>http://127.0.0.1:5080/</c>; null when none is set.</param>
/// <param name="appVersion">The version the survey answers are sent with.</param>
/// <param name="profile">Whose profile statistics these are; null when nobody is signed in, answered as
/// <see cref="ProfileStatsAnswer.SignedOut"/> without a request.</param>
public sealed class ServerLink(string? server, string appVersion, string? profile)
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Sends one approved crash report with its note and email; true when the server took it.</summary>
    public Task<bool> PostCrash(CrashEntry entry, CancellationToken cancel) =>
        Ok(HttpMethod.Post, "crash", entry.Report.ToJson(entry.Note, entry.Email), cancel);

    /// <summary>Sends the survey answers under the install id; true when the server took them.</summary>
    public Task<bool> SendSurvey(SurveyState state, CancellationToken cancel) =>
        Ok(HttpMethod.Put, "survey/" + Uri.EscapeDataString(state.InstallId!),
            JsonSerializer.Serialize(SurveySender.Body(state, appVersion)), cancel);

    /// <summary>Deletes the answers kept for an install id; true when the server did.</summary>
    public Task<bool> DeleteSurvey(string installId, CancellationToken cancel) =>
        Ok(HttpMethod.Delete, "survey/" + Uri.EscapeDataString(installId), null, cancel);

    public Task<(ProfileStatsAnswer, TimeSpan?)> PutProfileStats(ProfileStatsSummary summary, CancellationToken cancel) =>
        Stats(HttpMethod.Put, ProfileStats.ToJson(summary), cancel);

    public Task<(ProfileStatsAnswer, TimeSpan?)> DeleteProfileStats(CancellationToken cancel) =>
        Stats(HttpMethod.Delete, null, cancel);

    /// <summary>The release feed of a channel (for <see cref="ReleaseChecks.FeedVersions"/>), or null when the
    /// server has none.</summary>
    public Task<string?> Feed(string channel, CancellationToken cancel) =>
        Text("feed/" + Uri.EscapeDataString(channel) + ".json", cancel);

    /// <summary>The changelog published for a channel (for <see cref="ChannelChangelog.FromJson"/>), or null when
    /// the server has none.</summary>
    public Task<string?> Changelog(string channel, CancellationToken cancel) =>
        Text("changelog/" + Uri.EscapeDataString(ChannelChangelog.FileName(channel)), cancel);

    async Task<bool> Ok(HttpMethod method, string path, string? json, CancellationToken cancel)
    {
        using var res = await Send(method, path, json, cancel);
        return res.IsSuccessStatusCode;
    }

    // 2xx done; 429 too soon, waiting as long as Retry-After asks; 401/403 signed out; anything else not done.
    async Task<(ProfileStatsAnswer, TimeSpan?)> Stats(HttpMethod method, string? json, CancellationToken cancel)
    {
        if (server is null) throw NoServer();
        if (profile is null) return (ProfileStatsAnswer.SignedOut, null);
        using var res = await Send(method, "profile-stats/" + Uri.EscapeDataString(profile), json, cancel);
        return res.StatusCode switch
        {
            _ when res.IsSuccessStatusCode => (ProfileStatsAnswer.Done, null),
            HttpStatusCode.TooManyRequests => (ProfileStatsAnswer.TooSoon,
                res.Headers.RetryAfter?.Delta ?? res.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow),
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => (ProfileStatsAnswer.SignedOut, null),
            _ => (ProfileStatsAnswer.NotDone, null),
        };
    }

    async Task<string?> Text(string path, CancellationToken cancel)
    {
        using var res = await Send(HttpMethod.Get, path, null, cancel);
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync(cancel);
    }

    Task<HttpResponseMessage> Send(HttpMethod method, string path, string? json, CancellationToken cancel)
    {
        if (server is null) throw NoServer();
        var request = new HttpRequestMessage(method, new Uri(new Uri(server.TrimEnd('/') + "/"), path));
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return Http.SendAsync(request, cancel);
    }

    static InvalidOperationException NoServer() =>
        new("No server is set, so nothing can be sent to it or fetched from it.");
}
