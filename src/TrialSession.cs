/*
 * Keeps a server-granted trial lease alive and ends it when time runs out. The constructor sets a
 * local deadline from the first reply and starts a background loop that renews the lease about
 * every 60 seconds and moves the deadline forward. Stop fires when the deadline passes, and
 * Exhausted says whether that ending came from the limit itself. DisposeAsync has to run last: it
 * stops the loop, waits for it, asks the server to finish and stores FinalStatus.
 */
using System.IO;
using System.Net.Http;

namespace TorveLio;

sealed class TrialSession : IAsyncDisposable
{
    readonly TrialAccess access;
    readonly Guid id;
    readonly CancellationTokenSource lifetime = new();
    readonly CancellationTokenSource deadline = new();
    readonly Task renewals;
    volatile bool endsAtLimit;
    internal CancellationToken Stop => deadline.Token;
    internal bool Exhausted => deadline.IsCancellationRequested && endsAtLimit;
    internal TrialReply FinalStatus { get; private set; } = null!;

    internal TrialSession(TrialAccess access, Guid id, TrialReply reply, TimeSpan requestTime)
    {
        this.access = access;
        this.id = id;
        SetDeadline(reply, requestTime);
        renewals = RenewAsync();
    }

    void SetDeadline(TrialReply reply, TimeSpan requestTime)
    {
        // When the lease already covers all remaining time, renewing cannot extend it, so the
        // renewal loop stops.
        endsAtLimit = reply.LeaseMs == reply.RemainingMs;
        // Time spent on the request is taken off the lease. For example, a 120000 ms lease fetched
        // in 300 ms cancels after 119700 ms, and the delay never drops below 0. A later call
        // reschedules the same timer.
        deadline.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(0, reply.LeaseMs - requestTime.TotalMilliseconds)));
    }

    async Task RenewAsync()
    {
        // Either disposal or the deadline passing ends the loop.
        using var monitoring = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, deadline.Token);
        var token = monitoring.Token;
        var wait = 60;
        while (!endsAtLimit && !token.IsCancellationRequested)
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(wait), token).ConfigureAwait(false);
                var network = System.Diagnostics.Stopwatch.GetTimestamp();
                var renewal = await access.RequestAsync("renew", id, token).ConfigureAwait(false);
                // An expired reply cancels the deadline at once and sets endsAtLimit, so Exhausted
                // reports true.
                if (renewal.Status == "expired")
                {
                    endsAtLimit = true;
                    await deadline.CancelAsync().ConfigureAwait(false);
                    return;
                }
                // Any other status ends renewals without moving the deadline, so the last timer
                // still fires.
                if (renewal.Status != "granted" || token.IsCancellationRequested) return;
                SetDeadline(renewal, System.Diagnostics.Stopwatch.GetElapsedTime(network));
                wait = 60;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception error) when (Unavailable(error)) { wait = 4; }
    }

    public async ValueTask DisposeAsync()
    {
        await lifetime.CancelAsync().ConfigureAwait(false);
        await renewals.ConfigureAwait(false);
        try { FinalStatus = await access.FinishAsync(id).ConfigureAwait(false); }
        finally
        {
            deadline.Dispose();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// An OperationCanceledException that does not come from the loop's token, such as a request
    /// timeout, counts as transient. The loop then retries after 4 seconds instead of stopping.
    /// </summary>
    internal static bool Unavailable(Exception error) => error is IOException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException;
}
