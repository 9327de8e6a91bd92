/*
 * Wraps the portal's HTTP JSON API for the agent: signing in, requesting a password reset, and the
 * print-agent endpoint used for claiming jobs, reporting outcomes and heartbeats. LoginAsync must
 * run first, because it stores the session token in the shared AgentSettings and every agent call
 * sends that token as a Bearer header. All requests build their address through Base and pass
 * failed responses through Ensure, so any non-success status becomes an InvalidOperationException.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvimex.PrintAgent;

public sealed class PortalClient
{
  /// <summary>
  /// One client is reused for every call, so a single request that takes longer than 20 seconds
  /// fails with a timeout.
  /// </summary>
  private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
  /// <summary>
  /// Web defaults give camelCase property names, and case-insensitive matching lets replies bind to
  /// the PascalCase records below.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

  public async Task<UserLogin> LoginAsync(AgentSettings settings, CancellationToken ct)
  {
    using var request = new HttpRequestMessage(HttpMethod.Post, Base(settings) + "/api/v1/login.php");
    // Only the username is trimmed. The password is sent exactly as typed.
    request.Content = JsonContent.Create(new { username = settings.Username.Trim(), password = settings.Password, clientName = "LORVIMEX QuickTest", deviceName = Environment.MachineName }, options: JsonOptions);
    using var response = await _http.SendAsync(request, ct);
    var body = await response.Content.ReadAsStringAsync(ct);
    Ensure(response, body);
    var result = JsonSerializer.Deserialize<LoginResponse>(body, JsonOptions) ?? throw new InvalidOperationException("Resposta de login inválida.");
    // A success status alone is not enough: a reply with no user or a blank token is still treated
    // as a failed sign-in.
    if (result.User is null || string.IsNullOrWhiteSpace(result.SessionToken)) throw new InvalidOperationException("O portal não iniciou a sessão do usuário.");
    // This changes the caller's settings in place. The entered username is replaced by the
    // portal's version, and later agent calls depend on the stored token.
    settings.SessionToken = result.SessionToken;
    settings.Username = result.User.Username;
    settings.UserFullName = result.User.FullName;
    return new UserLogin(true, result.User.Id, result.User.Username, result.User.FullName, result.User.Role, result.SessionToken);
  }

  public async Task<string> RequestPasswordResetAsync(AgentSettings settings, string identity, CancellationToken ct)
  {
    using var request = new HttpRequestMessage(HttpMethod.Post, Base(settings) + "/api/v1/password-reset-request.php");
    request.Content = JsonContent.Create(new { identity }, options: JsonOptions);
    using var response = await _http.SendAsync(request, ct);
    var body = await response.Content.ReadAsStringAsync(ct);
    Ensure(response, body);
    // A reply with no message, or a JSON null body, falls back to a generic confirmation.
    return JsonSerializer.Deserialize<ResetResponse>(body, JsonOptions)?.Message ?? "Solicitação enviada.";
  }

  /// <summary>
  /// The printer list comes from the caller here, while report and heartbeat read the installed
  /// printers fresh. A JSON null reply becomes a result with no job.
  /// </summary>
  public async Task<AgentPollResult> PollAsync(AgentSettings settings, IReadOnlyList<string> printers, string lastError, CancellationToken ct) =>
    await SendAgentAsync<AgentPollResult>(settings, new { action = "claim", stationName = settings.StationName, machineName = Environment.MachineName, appVersion = "1.3.0",
      printers, assetPrinterName = settings.AssetPrinterName, defectPrinterName = settings.PrinterName, printerProfileKey = settings.PrinterProfileKey, supportsRawEpl = PrinterEngine.SupportsRawEpl(settings.PrinterProfileKey), lastError }, ct) ?? new AgentPollResult(false, null, null);

  /// <summary>
  /// The success flag picks the action, either "complete" or "failed". Nothing is read from the
  /// reply.
  /// </summary>
  public async Task ReportAsync(AgentSettings settings, int jobId, bool success, string error, CancellationToken ct) =>
    await SendAgentAsync<object>(settings, new { action = success ? "complete" : "failed", jobId, error, stationName = settings.StationName, machineName = Environment.MachineName, appVersion = "1.3.0",
      printers = PrinterEngine.GetInstalledPrinters(), assetPrinterName = settings.AssetPrinterName, defectPrinterName = settings.PrinterName, printerProfileKey = settings.PrinterProfileKey, supportsRawEpl = PrinterEngine.SupportsRawEpl(settings.PrinterProfileKey) }, ct);

  public async Task HeartbeatAsync(AgentSettings settings, CancellationToken ct) =>
    await SendAgentAsync<object>(settings, new { action = "heartbeat", stationName = settings.StationName, machineName = Environment.MachineName, appVersion = "1.3.0",
      printers = PrinterEngine.GetInstalledPrinters(), assetPrinterName = settings.AssetPrinterName, defectPrinterName = settings.PrinterName, printerProfileKey = settings.PrinterProfileKey, supportsRawEpl = PrinterEngine.SupportsRawEpl(settings.PrinterProfileKey) }, ct);

  private async Task<T?> SendAgentAsync<T>(AgentSettings settings, object content, CancellationToken ct)
  {
    // It fails before any network call when the user has not signed in.
    if (string.IsNullOrWhiteSpace(settings.SessionToken)) throw new InvalidOperationException("Entre com usuário e senha no LORVIMEX QuickTest.");
    using var request = new HttpRequestMessage(HttpMethod.Post, Base(settings) + "/api/v1/print-agent.php");
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.SessionToken.Trim());
    request.Content = JsonContent.Create(content, options: JsonOptions);
    using var response = await _http.SendAsync(request, ct);
    var body = await response.Content.ReadAsStringAsync(ct);
    Ensure(response, body);
    // When T is object, the parsed reply is thrown away. Callers only rely on Ensure having
    // passed.
    return JsonSerializer.Deserialize<T>(body, JsonOptions);
  }

  private static string Base(AgentSettings settings)
  {
    var value = (settings.PortalUrl ?? "").Trim().TrimEnd('/');
    // Any address that is not absolute HTTPS, or that points to loopback (for example an http
    // address or localhost), silently falls back to the built-in portal address.
    return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback ? value : "https://equipment-portal.example";
  }

  private static void Ensure(HttpResponseMessage response, string body)
  {
    if (response.IsSuccessStatusCode) return;
    // The portal's error text is preferred. If the body is not JSON, the catch replaces it with a
    // message showing only the status code.
    try { throw new InvalidOperationException(JsonSerializer.Deserialize<ErrorResponse>(body, JsonOptions)?.Error ?? $"Portal respondeu {(int)response.StatusCode}."); }
    catch (JsonException) { throw new InvalidOperationException($"Portal respondeu {(int)response.StatusCode}."); }
  }

  /// <summary>
  /// User and SessionToken are nullable because LoginAsync checks them itself instead of relying on
  /// deserialization to fail.
  /// </summary>
  private sealed record LoginResponse(bool Ok, LoginUser? User, string? SessionToken);
  private sealed record LoginUser(int Id, string Username, string FullName, string Role);
  private sealed record ResetResponse(bool Ok, string Message);
  private sealed record ErrorResponse(string Error);
}
