namespace BrivoVel.Server;

/// <summary>
/// Grafo de um pedido: um cabeçalho, os itens, os documentos associados, as cotações e,
/// opcionalmente, listas relacionadas por chave.
/// </summary>
internal sealed record OrderGraph(
    Dictionary<string, object?> Header,
    List<Dictionary<string, object?>> Lines,
    List<Dictionary<string, object?>> Documents,
    List<Dictionary<string, object?>> Quotes,
    IReadOnlyDictionary<string, List<Dictionary<string, object?>>>? Related = null);
