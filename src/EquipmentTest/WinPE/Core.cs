/*
 * The diagnostic's own data: the state of each test, one test's result, and the finished report
 * that FinishApplication saves and PortalSyncService queues and sends.
 */
namespace Lorvimex.EquipmentTest.Core;

internal enum DiagnosticState { Pending, Running, Approved, Rejected, Warning }

/// <summary>
/// Resultado de um teste. EvidenceType diz como o resultado foi obtido ("Funcional" ou "Visual").
/// </summary>
internal sealed record TestResult(string Id, string Name, DiagnosticState State, string Detail, string EvidenceType);

/// <summary>
/// Relatório do diagnóstico portátil, na ordem em que FinishApplication o monta.
/// </summary>
internal sealed record PortableDiagnostic(
    Guid SessionId,
    string EquipmentId,
    string SerialNumber,
    string Manufacturer,
    string Model,
    string EquipmentType,
    string Processor,
    string Memory,
    string Storage,
    int TechnicianUserId,
    string Technician,
    DateTime StartedAt,
    DateTime CompletedAt,
    string OverallResult,
    IReadOnlyList<TestResult> Results,
    bool AutoPrint);

/// <summary>
/// Um relatório na fila de envio (Outbox), com o momento em que entrou nela.
/// </summary>
internal sealed record QueuedDiagnostic(PortableDiagnostic Diagnostic, DateTime QueuedAt);
