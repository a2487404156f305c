namespace BrivoVel.Server;

/// <summary>Posição de pedido: coordenadas em graus decimais, versão que as recolheu e confirmação.</summary>
internal sealed record OrderLocationInput(string Version, decimal Latitude, decimal Longitude, bool Confirmed);
