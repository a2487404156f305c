using System.Collections.Generic;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// The rows a document posting reads, one list per table; each property keeps the table's name,
/// which the server matches by reflection when it fills the lists.
/// </summary>
public sealed class AccountingCodeSnapshot
{
    public List<BankaFisleri> BankaFisleri { get; } = new();
    public List<BankaHareketleri> BankaHareketleri { get; } = new();
    public List<BankaHesaplari> BankaHesaplari { get; } = new();
    public List<BelgeDetaylari> BelgeDetaylari { get; } = new();
    public List<Belgeler> Belgeler { get; } = new();
    public List<Bolumler> Bolumler { get; } = new();
    public List<CariHareketFisleri> CariHareketFisleri { get; } = new();
    public List<CariHareketleri> CariHareketleri { get; } = new();
    public List<Cari> Cariler { get; } = new();
    public List<CekSenetBordrolari> CekSenetBordrolari { get; } = new();
    public List<CekSenetHareketleri> CekSenetHareketleri { get; } = new();
    public List<Cekler> Cekler { get; } = new();
    public List<Dovizturleri> Dovizturleri { get; } = new();
    public List<EkVergiKodlari> EkVergiKodlari { get; } = new();
    public List<KasaFisi> KasaFisleri { get; } = new();
    public List<KasaKarti> KasaKartlari { get; } = new();
    public List<Kredi> Kredi { get; } = new();
    public List<KrediKartHarcama> KrediKartHarcama { get; } = new();
    public List<KrediKartlari> KrediKartlari { get; } = new();
    public List<MalzemeAmbarlari> MalzemeAmbarlari { get; } = new();
    public List<Malzeme> Malzemeler { get; } = new();
    public List<MuhasebeBaglantiKodlari> MuhasebeBaglantiKodlari { get; } = new();
    public List<MuhasebeBaglantiKodlariCekSenet> MuhasebeBaglantiKodlariCekSenet { get; } = new();
    public List<MuhasebeHesapPlani> MuhasebeHesapPlani { get; } = new();
    public List<MuhasebelestirmeAyar> MuhasebelestirmeAyar { get; } = new();
    public List<Personel> Personel { get; } = new();
    public List<PersonelHareketleri> PersonelHareketleri { get; } = new();
    public List<Senetler> Senetler { get; } = new();
    public List<TevkifatKodlari> TevkifatKodlari { get; } = new();
    public List<VisaPoslar> VisaPoslar { get; } = new();

    // The rows are read for each request, so there is nothing newer to reload.
    public AccountingCodeSnapshot Entry(object row) => this;

    public void Reloaded()
    {
    }
}
