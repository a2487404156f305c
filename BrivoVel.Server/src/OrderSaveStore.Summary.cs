namespace BrivoVel.Server;

/// <summary>
/// Persistência da gravação de pedidos.
/// </summary>
internal sealed partial class OrderSaveStore
{
}
