namespace Lorvimex.PrintAgent;

/// <summary>
/// Resposta do portal ao pedido de trabalho (action "claim"). Sem trabalho na fila, Job vem nulo.
/// </summary>
public sealed record AgentPollResult(bool Ok, AgentPrintJob? Job, string? Message);

/// <summary>
/// Trabalho de impressão do portal. Kind "asset" imprime a etiqueta de patrimônio (configurações
/// Asset*); "defect" imprime a etiqueta de defeitos da caixa (configurações sem prefixo).
/// </summary>
public sealed record AgentPrintJob(int Id, string Kind, AgentLabel Label)
{
    public bool IsAsset => string.Equals(Kind, "asset", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Conteúdo da etiqueta: identificação do equipamento e, na etiqueta de defeitos, a lista do portal.
/// </summary>
public sealed record AgentLabel(string EquipmentId, string SerialNumber, string Manufacturer, string Model, IReadOnlyList<DefectItem>? Defects = null);
