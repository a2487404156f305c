namespace BrivoVel.Application.AccountingCodes;

public sealed class CariHareketleri
{
}
