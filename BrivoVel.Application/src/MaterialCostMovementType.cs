namespace BrivoVel.Application;

/// <summary>
/// MaterialCostMovement.Type codes (BelgeDetaylari.Turu) the opening-stock report groups:
/// sales returns 3 and 13, purchase returns 6 and 16, sales 7, 8 and 18, purchases 1 and 11.
/// Stok_FisOnay and EFatura_Satis are the consignment-linked 16 and 18 that StockStatusRules also checks.
/// </summary>
public static class MaterialCostMovementType
{
    public const int EFatura_Alim = 1;
    public const int Cari_Devir = 3;
    public const int Cari_Hesabi = 6;
    public const int Firmadan_Giris = 7;
    public const int Irsaliye_Satis = 8;
    public const int Irsaliye_Alim = 11;
    public const int Stok_Devir = 13;
    public const int Stok_FisOnay = 16;
    public const int EFatura_Satis = 18;
}
