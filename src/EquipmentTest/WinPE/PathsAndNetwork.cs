/*
 * Holds the executable-directory helper and the portal client that signs in, requests password
 * resets and delivers finished test results. QueueFirstAsync first writes each result as its own
 * JSON file in an Outbox folder under the settings data directory. CheckAndFlushAsync later sends
 * those files in path order, deletes each one only after the portal accepts it, and then calls the
 * lots endpoint to confirm the session. A semaphore keeps flushes from overlapping. Failed HTTP
 * responses become InvalidOperationException carrying the server's error text when the body has
 * one.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

static class PortablePaths
{
    /// <summary>
    /// Uses the actual executable location when the platform provides it.
    /// Process.MainModule can fail or report host conventions in odd WinPE cases.
    /// </summary>
    public static string ExecutableDirectory =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
}

sealed class PortalSyncService : IDisposable
{
    /// <summary>
    /// Each request gets 12 s; a timeout surfaces as TaskCanceledException, which
    /// CheckAndFlushAsync turns into a failed snapshot.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Single slot, so only one flush walks the outbox at a time and overlapping flushes cannot
    /// send the same file twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _outbox = Path.Combine(QuickTestSettingsStore.DataDirectory, "Outbox");
    /// <summary>
    /// Web defaults give camelCase property names on output, and case-insensitive reading accepts
    /// server replies in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Login is sent without a bearer token; a non-success status throws with the server's error
    /// text or the status code, and a success body is deserialized into LoginResult.
    /// </summary>
    public async Task<LoginResult> LoginAsync(QuickTestSettings settings, string username, string password, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(settings, "login.php"));
        request.Content = JsonContent.Create(new
        {
            username=username.Trim(),
            password,
            machineName=Environment.MachineName,
            appName="LORVIMEX Teste Rápido Portable",
            clientName="LORVIMEX Teste Rápido Portable",
            appVersion=Application.ProductVersion
        }, options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, $"Servidor respondeu {(int)response.StatusCode}."));
        // A body that deserializes to null, such as the JSON literal null, throws instead of
        // returning.
        return JsonSerializer.Deserialize<LoginResult>(body, JsonOptions) ?? throw new InvalidOperationException("Resposta de login inválida.");
    }

    public async Task<string> RequestPasswordResetAsync(QuickTestSettings settings, string identity, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(settings, "password-reset-request.php"));
        request.Content = JsonContent.Create(new { identity = identity.Trim() }, options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, "Não foi possível solicitar a redefinição."));
        // If the reply has no string message property or is not JSON, the default confirmation
        // text is returned.
        try { using var document = JsonDocument.Parse(body); return document.RootElement.GetProperty("message").GetString() ?? "Solicitação enviada."; }
        catch { return "Solicitação enviada."; }
    }

    public async Task<SyncSnapshot> CheckAndFlushAsync(QuickTestSettings settings, CancellationToken cancellationToken = default)
    {
        // Without a saved session it reports not connected and touches neither the network nor the
        // gate.
        if (!settings.HasPersistentSession) return new(false, PendingCount, "Conta não autenticada");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(_outbox);
            int sent = 0;
            // File names start with the completion timestamp, so sorting the paths sends the
            // oldest results first.
            foreach (var path in Directory.EnumerateFiles(_outbox, "*.json").OrderBy(value => value))
            {
                cancellationToken.ThrowIfCancellationRequested();
                QueuedDiagnostic? queued;
                try { queued = JsonSerializer.Deserialize<QueuedDiagnostic>(await File.ReadAllTextAsync(path, cancellationToken), JsonOptions); }
                catch (JsonException) { queued = null; }
                // A file that deserializes to null, or holds no valid JSON, is skipped and left in
                // the outbox.
                if (queued is null) continue;
                // If sending throws, the loop stops here, and this file and every later one stay
                // queued for the next flush.
                await SendAsync(settings, queued.Diagnostic, cancellationToken);
                // Deletion follows a successful send, so a result is removed only once the portal
                // has accepted it.
                File.Delete(path); sent++;
            }
            // This authorized request checks that the server and token still work even when
            // nothing was sent.
            using var ping = Authorized(settings, HttpMethod.Get, "lots.php");
            using var response = await _http.SendAsync(ping, cancellationToken);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Servidor respondeu {(int)response.StatusCode}.");
            return new(true, PendingCount, sent > 0 ? $"{sent} teste(s) sincronizado(s)" : "Servidor conectado");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        { return new(false, PendingCount, exception.Message); }
        finally { _gate.Release(); }
    }

    public async Task QueueFirstAsync(PortableDiagnostic diagnostic, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_outbox);
        var queued = new QueuedDiagnostic(diagnostic, DateTime.UtcNow);
        // Completion time to the millisecond plus the session id without hyphens; queuing the same
        // session and time again gives the same name, so the later entry replaces the earlier one.
        string name = $"{diagnostic.CompletedAt:yyyyMMddHHmmssfff}-{diagnostic.SessionId:N}.json";
        string final = Path.Combine(_outbox, name), temporary = final + ".tmp";
        // Writing to a .tmp file and then moving it means the *.json pattern used by the flush and
        // PendingCount never sees a half-written file.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(queued, JsonOptions), cancellationToken);
        File.Move(temporary, final, overwrite: true);
    }

    /// <summary>
    /// Counts queued files, or 0 when the outbox has never been created.
    /// </summary>
    public int PendingCount => Directory.Exists(_outbox) ? Directory.EnumerateFiles(_outbox, "*.json").Count() : 0;

    private async Task SendAsync(QuickTestSettings settings, PortableDiagnostic diagnostic, CancellationToken cancellationToken)
    {
        var payload = new
        {
            sessionId = diagnostic.SessionId,
            equipmentId = diagnostic.EquipmentId,
            serialNumber = diagnostic.SerialNumber,
            manufacturer = diagnostic.Manufacturer,
            model = diagnostic.Model,
            equipmentType = diagnostic.EquipmentType,
            processor = diagnostic.Processor,
            memory = diagnostic.Memory,
            storage = diagnostic.Storage,
            technicianUserId = diagnostic.TechnicianUserId,
            technician = diagnostic.Technician,
            startedAt = diagnostic.StartedAt,
            completedAt = diagnostic.CompletedAt,
            durationSeconds = Math.Max(0, (int)(diagnostic.CompletedAt - diagnostic.StartedAt).TotalSeconds),
            overallResult = diagnostic.OverallResult,
            recoveryBatchId = (int?)null,
            lotStatus = "Sem Lote Definido",
            autoPrint = diagnostic.AutoPrint,
            portable = true,
            allowFunctionalDefects = true,
            tests = diagnostic.Results.Select(result => new { id = result.Id, name = result.Name, status = StateText(result.State), detail = result.Detail }),
            components = diagnostic.Results.Select(result => new { componentKey = result.Id, componentName = result.Name, evidenceType = result.EvidenceType, status = StateText(result.State), detail = result.Detail })
        };
        using var request = Authorized(settings, HttpMethod.Post, "diagnostics.php");
        request.Content = JsonContent.Create(payload, options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, $"Servidor respondeu {(int)response.StatusCode}."));
    }

    /// <summary>
    /// Any state not listed here, including ones added later, is sent as the pending text.
    /// </summary>
    private static string StateText(DiagnosticState state) => state switch
    {
        DiagnosticState.Approved => "Aprovado", DiagnosticState.Rejected => "Reprovado", DiagnosticState.Running => "Em andamento", _ => "Pendente"
    };
    /// <summary>
    /// Trailing slashes on the base URL are trimmed, so a base ending in "/" still yields a single
    /// slash before api/v1/.
    /// </summary>
    private static string Endpoint(QuickTestSettings settings, string file) => settings.PortalBaseUrl.Trim().TrimEnd('/') + "/api/v1/" + file;
    /// <summary>
    /// The caller owns the returned message and must dispose it, as the callers do with using.
    /// </summary>
    private static HttpRequestMessage Authorized(QuickTestSettings settings, HttpMethod method, string file)
    {
        var request = new HttpRequestMessage(method, Endpoint(settings, file));
        request.Headers.Authorization = new("Bearer", settings.PortalSessionToken.Trim());
        request.Headers.UserAgent.ParseAdd("LORVIMEX-QuickTest-Portable/1.3");
        return request;
    }
    private static string ReadError(string body, string fallback)
    {
        // Uses the body's "error" string when the body is JSON and has one; otherwise, or for a
        // non-JSON body, it returns the fallback.
        try { using var document = JsonDocument.Parse(body); return document.RootElement.TryGetProperty("error", out var error) ? error.GetString() ?? fallback : fallback; }
        catch { return fallback; }
    }
    public void Dispose() { _http.Dispose(); _gate.Dispose(); }
}
