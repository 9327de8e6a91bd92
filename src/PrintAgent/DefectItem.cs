namespace Lorvimex.PrintAgent;

/// <summary>
/// Item da lista de defeitos do portal web.
/// </summary>
public sealed record DefectItem(string Name, string Detail);
