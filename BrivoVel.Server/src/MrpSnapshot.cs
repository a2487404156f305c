/*
 * Groups the in-memory record lists of an MRP run into one object, with one list property for each
 * MrpDomain type. Every list starts empty, so code reading a snapshot can enumerate any property
 * without a null check even when nothing was loaded for it.
 */
namespace BrivoVel.Server;

using BrivoVel.Server.MrpDomain;

internal sealed class MrpSnapshot
{
    /// <summary>
    /// The setters are internal, so code in this assembly can replace a whole list instead of
    /// adding to it. Assigning null would undo the empty-list default.
    /// </summary>
    internal List<BelgeDetaylari> BelgeDetaylari { get; set; } = new();
    internal List<SiparisDetaylari> SiparisDetaylari { get; set; } = new();
    internal List<MalzemeAmbarParametreleri> MalzemeAmbarParametreleri { get; set; } = new();
    internal List<UretimIsEmirleri> UretimIsEmirleri { get; set; } = new();
    internal List<UretimReceteleri> UretimReceteleri { get; set; } = new();
    internal List<UretimReceteDetaylari> UretimReceteDetaylari { get; set; } = new();
    internal List<Malzemeler> Malzemeler { get; set; } = new();
    internal List<UretimIsEmriDetaylari> UretimIsEmriDetaylari { get; set; } = new();
    internal List<UrunAgaclari> UrunAgaclari { get; set; } = new();
    internal List<UrunAgaciDetaylari> UrunAgaciDetaylari { get; set; } = new();
    internal List<UrunAgacIsemirleri> UrunAgacIsemirleri { get; set; } = new();
    internal List<UrunAgacIsemirDetaylari> UrunAgacIsemirDetaylari { get; set; } = new();
    internal List<MalzemeKategorileri> MalzemeKategorileri { get; set; } = new();
    internal List<MalzemeAmbarlari> MalzemeAmbarlari { get; set; } = new();
    internal List<MalzemeMrpDonemselPlanlama> MalzemeMrpDonemselPlanlama { get; set; } = new();
    internal List<UretimPlanlama> UretimPlanlama { get; set; } = new();
    internal List<UretimPlanlamaTalepleri> UretimPlanlamaTalepleri { get; set; } = new();
    internal List<Belgeler> Belgeler { get; set; } = new();
    internal List<Cariler> Cariler { get; set; } = new();
    internal List<UretimKaliteKontrolKriterleri> UretimKaliteKontrolKriterleri { get; set; } = new();
}
