/*
 * The free trial's reply checks and a session whose lease covers all the time left, over an
 * HttpClient whose answers the test sets.
 */
using System.Net;
using System.Text;

namespace TorveLio.Tests;

public sealed class TrialTests
{
    /// <summary>
    /// Records each request body and answers from a fixed list. Request n gets reply n, and every
    /// request past the end of the list gets the last reply.
    /// </summary>
    sealed class Server(params string[] replies) : HttpMessageHandler
    {
        internal readonly List<string> Requests = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add(await request.Content!.ReadAsStringAsync(token));
            return new(HttpStatusCode.OK) { Content = new StringContent(replies[Math.Min(Requests.Count, replies.Length) - 1], Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// The handler answers every call itself, so no request leaves the process.
    /// </summary>
    static TrialAccess Access(Server server) => new(new HttpClient(server), new Uri("https://licencas.test/api/trial"), "pc");

    [Fact]
    public async Task RequestRefusesALongerLeaseAndAnUnknownStatus()
    {
        // The replies are used in order. The first grants a 90000 ms lease with only 60000 ms left
        // and must be refused. The second has an unknown status, "paused". Only the third,
        // "ready", is returned.
        var access = Access(new Server("""{"status":"granted","remainingMs":60000,"leaseMs":90000}""", """{"status":"paused","remainingMs":60000}""", """{"status":"ready","remainingMs":60000}"""));
        await Assert.ThrowsAsync<IOException>(() => access.RequestAsync("start", Guid.NewGuid(), CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => access.RequestAsync("start", Guid.NewGuid(), CancellationToken.None));
        Assert.Equal("ready", (await access.RequestAsync("start", Guid.NewGuid(), CancellationToken.None)).Status);
    }

    [Fact]
    public async Task SessionStopsAtTheLimitAndRecordsTheFinish()
    {
        var server = new Server("""{"status":"closed","remainingMs":0}""");
        // A reply granting 150 ms with an equal lease, so the lease covers all the time left. Stop
        // must cancel the 10-second delay and mark the session Exhausted. Disposal then sends
        // exactly one request, a finish, and its "closed" reply becomes FinalStatus.
        var session = new TrialSession(Access(server), Guid.NewGuid(), new TrialReply("granted", 150, 150), TimeSpan.Zero);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.Delay(TimeSpan.FromSeconds(10), session.Stop));
        Assert.True(session.Exhausted);
        await session.DisposeAsync();
        Assert.Equal("closed", session.FinalStatus.Status);
        Assert.Contains("\"finish\"", Assert.Single(server.Requests));
    }
}
