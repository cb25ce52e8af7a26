/*
 * Asks a trial service for free-trial state by posting the device hash, an action and an optional
 * session as JSON. RequestAsync checks the reply's status and times before returning it.
 * FinishAsync sends "finish" and returns null for failures that TrialSession.Unavailable accepts.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorveLio;

internal sealed record TrialReply(string Status, int RemainingMs, int LeaseMs = 0)
{
    internal const int Limit = 10_800_000;
}

internal sealed class TrialAccess
{
    /// <summary>
    /// Shared default client that does not follow redirects and times out after 8 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
    private readonly HttpClient http;
    private Uri? endpoint;
    private string? device;

    public TrialAccess(HttpClient? client = null, Uri? endpoint = null, string? deviceHash = null)
    {
        http = client ?? Http;
        this.endpoint = endpoint;
        device = deviceHash;
    }

    internal async Task<TrialReply> RequestAsync(string action, Guid? session, CancellationToken token)
    {
        // The device hash is computed on the first request and then reused.
        device ??= LicenseAccess.DeviceHash();
        Uri target = endpoint ?? new Uri(LicenseAccess.Endpoint(), "/api/trial");
        using HttpResponseMessage response = await http.PostAsJsonAsync(target, new { device, action, session }, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        TrialReply? reply = await response.Content.ReadFromJsonAsync<TrialReply>(token).ConfigureAwait(false);
        // RemainingMs must lie in 0..Limit. A "granted" lease must be 1..90,000 ms and no longer
        // than RemainingMs, so a grant with RemainingMs 60,000 and LeaseMs 90,000 is rejected.
        if (reply == null || reply.RemainingMs is < 0 or > TrialReply.Limit || reply.Status is not ("ready" or "in_use" or "granted" or "expired" or "closed")
            || reply.Status is "granted" && reply.LeaseMs is <= 0 or > 90_000 || reply.Status is "granted" && reply.LeaseMs > reply.RemainingMs)
            throw new IOException("Resposta inválida do teste gratuito.");
        return reply;
    }

    internal async Task<TrialReply?> FinishAsync(Guid session)
    {
        try
        {
            return await RequestAsync("finish", session, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (TrialSession.Unavailable(exception))
        {
            return null;
        }
    }
}
