/*
 * Lists each Panorama mode, with its array position as its Id, together with whether it can be
 * listed and transferred and in which direction.
 */
namespace BrivoVel.Application;

public sealed record PanoramaMode(int Id,string Name,bool CanList,bool CanTransfer,string Direction);

public static class PanoramaModeCatalog
{
    private static readonly string[] Names={"Satış Faturaları","Alım Faturaları","T.Satış İade Faturaları","Alım İade Faturaları","Tahsilatlar",
        "Alınan Hizmet Faturaları","Verilen Hizmet Faturaları","Alınan Siparişler","Generic Test","Satış İrsaliyeleri","Depo Fişleri",
        "ERP’den Panorama’ya Havale/EFT Tahsilat","ERP’den Panorama’ya Satış Fatura Aktarımı","ERP’den Panorama’ya Satıştan İade Fatura Aktarımı",
        "Cari Hesap Kontrol","Cari Hesap Bakiye Kontrol","Panorama Tahsilat Dökümü Data","ERP’den Panorama’ya Diğer Cari Hareket Aktarımı"};
    /// <summary>
    /// Every mode can be listed. Invoice modes and modes 4, 10, 11, 12, 13 and 17 can be
    /// transferred, and only 11, 12, 13 and 17 go outgoing.
    /// </summary>
    public static IReadOnlyList<PanoramaMode> All { get; } = [.. Names.Select((name,id)=>new PanoramaMode(id,name,true,
        PanoramaIncomingRules.InvoiceMode(id) || id is 4 or 10 or 11 or 12 or 13 or 17,id is 11 or 12 or 13 or 17?"outgoing":"incoming"))];
}
public sealed record PanoramaRemoteField(string Name,string Type);
