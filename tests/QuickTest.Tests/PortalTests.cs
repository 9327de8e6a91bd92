/*
 * The portal's jobs that need no window, against the portal stand-in: the print agent's claim and
 * report (AgentWorker and PortalClient), then the faults of the agent and of QuickTest's outbox sync
 * (PortalSyncService). Data/ lies beside the test host (Environment.ProcessPath names
 * testhost.net48.exe here); each test starts and ends with its Outbox empty.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace Lorvimex.QuickTest.Tests;

[Collection("Portal")]
public sealed class PortalTests : IDisposable
{
    private static readonly string Outbox = Path.Combine(QuickTestSettingsStore.DataDirectory, "Outbox");
    private readonly PortalFixture _portal;
    private readonly PortalSyncService _sync = new();

    public PortalTests(PortalFixture portal)
    {
        _portal = portal;
        ClearOutbox();
    }

    public void Dispose()
    {
        _sync.Dispose();
        ClearOutbox();
    }

    [Fact]
    public async Task Agent_ClaimsTheWaitingJobAndReportsItsOutcome()
    {
        var settings = new AgentSettings
        {
            PortalUrl = _portal.BaseUrl, StationName = "Estação de teste " + Guid.NewGuid().ToString("N"),
            Username = PortalFixture.Username, Password = PortalFixture.Password, AssetPrinterName = "tcp://127.0.0.1:9"
        };
        await new PortalClient().LoginAsync(settings, default);
        int jobId = Environment.TickCount & int.MaxValue;
        _portal.WriteJobs(PortalFixture.Job(jobId, "asset", "LVX-000777"));
        using var worker = new AgentWorker(() => settings);

        worker.Start();
        // Stopped and started again at once, as a change of settings does: a loop still runs.
        worker.Stop();
        worker.Start();
        // Under Mono the print step fails at WPF's Application, so the outcome is "failed", and
        // the failure's message goes out again as lastError with the next claim.
        var state = await _portal.WaitForStateAsync(value =>
            Job(value, jobId)?.GetProperty("status").GetString() == "completed" || LastError(value, settings.StationName) is not null);
        worker.Stop();

        var outcome = Assert.NotNull(Job(state, jobId));
        Assert.Equal(settings.StationName, outcome.GetProperty("station").GetString());
        if (outcome.GetProperty("status").GetString() != "completed")
        {
            Assert.Equal("failed", outcome.GetProperty("status").GetString());
            Assert.Equal(outcome.GetProperty("error").GetString(), LastError(state, settings.StationName));
        }
    }

    [Fact]
    public async Task WrongPassword_FailsWithThePortalsError()
    {
        var agent = await Assert.ThrowsAsync<InvalidOperationException>(() => new PortalClient().LoginAsync(
            new AgentSettings { PortalUrl = _portal.BaseUrl, Username = PortalFixture.Username, Password = "errada" }, default));

        Assert.Equal("Usuário ou senha inválidos.", agent.Message);
    }

    [Theory]
    [InlineData(false, "", "Conta não autenticada")]
    [InlineData(false, "sessao-revogada", "Servidor respondeu 401.")]
    [InlineData(true, "", "Entre com usuário e senha no LORVIMEX QuickTest.")]
    [InlineData(true, "sessao-revogada", "Sessão inválida ou expirada. Entre novamente.")]
    public async Task MissingOrInvalidToken_IsRefused(bool agent, string token, string expected)
    {
        string message = agent
            ? (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                new PortalClient().HeartbeatAsync(new AgentSettings { PortalUrl = _portal.BaseUrl, SessionToken = token }, default))).Message
            : (await _sync.CheckAndFlushAsync(Settings(token))).Message;

        Assert.Equal(expected, message);
    }

    [Fact]
    public async Task FailedSend_KeepsThatReportAndTheLaterOnesQueued()
    {
        var settings = await SignInAsync();
        // The stand-in refuses a report without a serial number, as the portal does.
        var (sent, refused, later) = (Report("SN-0002", 0), Report("", 10), Report("SN-0003", 20));
        foreach (var report in new[] { later, refused, sent }) await _sync.QueueFirstAsync(report);
        // A damaged file, first in the order, is passed over and stays.
        var damaged = Path.Combine(Outbox, "0-damaged.json");
        File.WriteAllText(damaged, "{\"diagnostic\":");
        int before = Received().Count();

        var snapshot = await _sync.CheckAndFlushAsync(settings);

        Assert.False(snapshot.Online);
        Assert.StartsWith("Diagnóstico inválido", snapshot.Message);
        Assert.Collection(Directory.GetFiles(Outbox, "*.json").OrderBy(path => path),
            path => Assert.Equal(damaged, path),
            path => Assert.Contains(refused.SessionId.ToString("N"), path),
            path => Assert.Contains(later.SessionId.ToString("N"), path));
        Assert.Equal(new[] { sent.SessionId.ToString() }, Received().Skip(before).Select(value => value.GetProperty("sessionId").GetString()));
    }

    /// <summary>
    /// setup.sh points the built-in address at this machine, so a listener on port 443 sees the
    /// request that falls back to it, while the stand-in receives nothing.
    /// </summary>
    [Theory]
    [InlineData("http://" + PortalFixture.Host)]
    [InlineData("https://127.0.0.1")]
    public async Task PortalClient_FallsBackToItsBuiltInAddress(string address)
    {
        var builtIn = new TcpListener(IPAddress.Loopback, 443);
        builtIn.Start();
        try
        {
            int before = _portal.ReadState().GetProperty("resetRequests").GetArrayLength();
            var accepted = builtIn.AcceptTcpClientAsync();
            var request = new PortalClient().RequestPasswordResetAsync(new AgentSettings { PortalUrl = $"{address}:{_portal.Port}" }, PortalFixture.Username, default);

            Assert.Same(accepted, await Task.WhenAny(accepted, request));
            accepted.Result.Close();
            await Assert.ThrowsAsync<HttpRequestException>(() => request);
            Assert.Equal(before, _portal.ReadState().GetProperty("resetRequests").GetArrayLength());
        }
        finally { builtIn.Stop(); }
    }

    private QuickTestSettings Settings(string token = "") =>
        new(false, false, _portal.BaseUrl, token, TechnicianUserId: PortalFixture.UserId, TechnicianUsername: PortalFixture.Username);

    private async Task<QuickTestSettings> SignInAsync()
    {
        var login = await _sync.LoginAsync(Settings(), PortalFixture.Username, PortalFixture.Password);
        return Settings(login.SessionToken!);
    }

    private static PortableDiagnostic Report(string serial, int minute) => new(
        Guid.NewGuid(), serial, serial, "Dell", "Latitude 5490", "Notebook", "Intel Core i5-8350U", "8 GB", "SSD 256 GB",
        PortalFixture.UserId, PortalFixture.FullName, new DateTime(2025, 3, 10, 9, minute, 0), new DateTime(2025, 3, 10, 9, minute + 5, 0),
        "Aprovado", [new TestResult("keyboard", "Teclado", DiagnosticState.Approved, "Todas as teclas responderam", "Funcional")], false);

    private static void ClearOutbox()
    {
        if (Directory.Exists(Outbox)) Directory.Delete(Outbox, true);
    }

    private IEnumerable<JsonElement> Received() =>
        _portal.ReadState().GetProperty("diagnostics").EnumerateArray().Select(entry => entry.GetProperty("diagnostic"));

    private static string? LastError(JsonElement state, string station) =>
        state.GetProperty("stations").TryGetProperty(station, out var value) && value.TryGetProperty("lastError", out var error) ? error.GetString() : null;

    private static JsonElement? Job(JsonElement state, int id) =>
        state.GetProperty("jobs").TryGetProperty(id.ToString(), out var job) ? job : null;
}
