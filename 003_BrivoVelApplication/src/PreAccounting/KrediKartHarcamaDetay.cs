namespace BrivoVel.Application.PreAccounting;

public sealed class KrediKartHarcamaDetay
{
}
