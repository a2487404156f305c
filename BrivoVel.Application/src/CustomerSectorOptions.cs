/*
 * Holds the fixed customer sector list as id and label options, built once when the class is first
 * used. The array order, not id order, sets the order of All, so id 25 comes right after 2 and 26
 * after 3; ids stay as written strings.
 */
using BrivoVel.Contracts;
namespace BrivoVel.Application;
public static class CustomerSectorOptions
{
    public static readonly IReadOnlyList<CardOption> All = new (string Id,string Label)[]{("0","Genel"),("1","Perakende"),("2","Toptan Ticaret"),("25","Bölge Distribütörü"),("3","Üretim / Sanayi"),("26","Üretim / Gıda"),("27","Üretim Diğer"),("4","İnşaat / Yapı"),("5","Turizm / Otelcilik"),("28","Turizm Pazarlama"),("6","Restoran"),("29","Kafe"),("7","Gıda / İçecek"),("8","Tarım"),("30","Hayvancılık"),("9","Tekstil / Hazır Giyim"),("10","Otomotiv Satış"),("31","Otomotiv Sanayi"),("11","Lojistik / Taşımacılık"),("12","Bilişim / Teknoloji"),("13","Sağlık Medikal"),("32","Hastane"),("33","Eczane"),("14","Eğitim Genel"),("34","Okul"),("15","Enerji"),("16","Mobilya / Dekorasyon"),("17","Elektrik"),("35","Elektronik"),("18","Makine / Ekipman"),("19","Kimya / Plastik"),("20","Hizmet"),("21","Finans"),("36","Sigorta"),("37","Banka"),("22","Kamu"),("23","Dernek / Vakıf / Kooperatif"),("24","Diğer")}.Select(x=>new CardOption(x.Id,x.Label)).ToArray();
}
