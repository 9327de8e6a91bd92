namespace Lorvimex.PrintAgent;

/// <summary>
/// Resposta do login no portal web.
/// </summary>
public sealed record UserLogin(
    bool Ok,
    int Id,
    string Username,
    string FullName,
    string Role,
    string SessionToken);
