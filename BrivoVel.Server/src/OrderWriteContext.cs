namespace BrivoVel.Server;

/// <summary>
/// Contexto de um pedido para gravar dentro da transacção: identidade da empresa, utilizador,
/// privilégio de responsável, o acesso e as opções da empresa e do utilizador.
/// </summary>
internal sealed record OrderWriteContext(
    string Company, int CompanyId, int UserId, string UserName,
    bool Admin, CustomerAccess Access,
    Dictionary<string, object?> CompanyOptions, Dictionary<string, object?> UserOptions)
{
    /// <summary>
    /// Colon keeps the pair unambiguous; UserId 7 with CompanyId 42 gives "7:42".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}";
    /// <summary>Warehouse window database for the FIFO cost lookup; nothing sets it yet, so it goes as NULL.</summary>
    internal string? WarehouseWindowDatabase { get; init; }
}
