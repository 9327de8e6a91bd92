/*
 * Starts the portal stand-in (stubs/portal/portal.py) for the tests that talk to the portal, on a
 * free loopback port under the host name that stubs/portal/setup.sh made its certificate for (run
 * it first, as root). Inside a network namespace the stand-in listens on that namespace's loopback,
 * since it is started from the test process. Its data file (one technician and the waiting jobs,
 * at first one asset job) is read again on every request, so a test may replace the jobs; its
 * state file holds what it received. The tests of the "Portal" collection share one stand-in and
 * run one after another, which also keeps them from using QuickTest's Data/ (settings, Outbox) at
 * the same time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Lorvimex.QuickTest.Tests;

[CollectionDefinition("Portal")]
public sealed class PortalCollection : ICollectionFixture<PortalFixture>;

public sealed class PortalFixture : IDisposable
{
    public const string Host = "portal.lorvimex.test";
    public const string Username = "tecnico", Password = "senha123", FullName = "Ana Técnica";
    public const int UserId = 7;

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "portal-standin-" + Guid.NewGuid().ToString("N"));
    private readonly StringBuilder _log = new();
    private readonly Process _process;

    public int Port { get; }
    public string BaseUrl => $"https://{Host}:{Port}";
    public string DataPath => Path.Combine(_folder, "data.json");
    public string StatePath => Path.Combine(_folder, "state.json");

    public PortalFixture()
    {
        var stubs = Path.Combine(FindRoot(), "stubs", "portal");
        var certs = Path.Combine(stubs, "certs");
        var hosts = File.ReadAllText("/etc/hosts");
        if (!File.Exists(Path.Combine(certs, Host + ".crt")) || !hosts.Contains(Host) || !hosts.Contains("equipment-portal.example"))
            throw new InvalidOperationException("Run stubs/portal/setup.sh (as root) before the portal tests.");

        Directory.CreateDirectory(_folder);
        WriteJobs(Job(1, "asset", "LVX-000123"));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _process = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(stubs, "portal.py")}\" --data \"{DataPath}\" --state \"{StatePath}\" --port {Port} " +
            $"--cert \"{Path.Combine(certs, Host + ".crt")}\" --key \"{Path.Combine(certs, Host + ".key")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // The request log goes to stderr; it is drained so that the pipe never fills.
        _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        var listening = Task.Run(() => _process.StandardOutput.ReadLine());
        if (!listening.Wait(TimeSpan.FromSeconds(15)) || listening.Result is null)
        {
            Dispose();
            throw new InvalidOperationException("The portal stand-in did not start: " + Log);
        }
    }

    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>
    /// Replaces the waiting jobs; the stand-in hands out only ids it has not handed out before.
    /// </summary>
    public void WriteJobs(params object[] jobs) => File.WriteAllText(DataPath, JsonSerializer.Serialize(new
    {
        users = new[] { new { id = UserId, username = Username, email = "tecnico@lorvimex.test", password = Password, fullName = FullName, role = "tecnico" } },
        jobs
    }));

    public static object Job(int id, string kind, string equipmentId) => new
    {
        id, kind,
        label = new { equipmentId, serialNumber = "SN123456", manufacturer = "Dell", model = "Latitude 5490", defects = new[] { new { name = "Teclado", detail = "Tecla F5 sem resposta" } } }
    };

    public JsonElement ReadState()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(StatePath));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Reads the state until it meets the condition; the last state read when time runs out.
    /// </summary>
    public async Task<JsonElement> WaitForStateAsync(Func<JsonElement, bool> condition, int seconds = 20)
    {
        var state = ReadState();
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(state) && DateTime.UtcNow < deadline; state = ReadState())
            await Task.Delay(100);
        return state;
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } } catch (InvalidOperationException) { }
        _process.Dispose();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private static string FindRoot()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "portal", "portal.py"))) return folder.FullName;
        throw new DirectoryNotFoundException("stubs/portal/portal.py not found above " + AppContext.BaseDirectory);
    }
}
