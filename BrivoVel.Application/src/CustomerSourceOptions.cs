/*
 * Serves fixed option lists for customer card combo boxes, looked up by control key.
 */
using BrivoVel.Contracts;
namespace BrivoVel.Application;
public static class CustomerSourceOptions
{
    /// <summary>
    /// Keys are control names. The notification, shipment and route day lists hold the same eight
    /// values, with index 0 meaning unspecified.
    /// </summary>
    static readonly Dictionary<string,string[]> Values=new(){["comboBoxEditKullanimTuru"]=new[]{"Müşteri","Tedarikçi","Bayi / Satıcı","Distribütör","Alt Yüklenici / Taşeron","Fason Üretici","Personel","Ortak / Hissedar","Grup Şirketi","Kamu Kurumu","Diğer"},["comboBoxEditSabitFiyatSira"]=new[]{"Tanımlı Değil","Fiyat 1","Fiyat 2","Fiyat 3","Fiyat 4","Fiyat 5"},["comboBoxEditOdemeTipi"]=new[]{"Açık Hesap","Çek","Senet","Havale Eft","Dbs","Bilinmiyor","Peşin"},["comboBoxEditHesapKapatmaTipi"]=new[]{"Yaşlandırma Şeklinde","Özel Hesap Kapatma İle"},["comboBoxEditSirketTuru"]=new[]{"Gerçek Kişi (Şahıs Şirket)","Tüzel Kişi (Ltd.,Aş.,Koll.,Kom. Şirket)"},["comboBoxEditCinsiyet"]=new[]{"Belirtilmemiş","Kadın","Erkek"},["comboBoxEditBildirimGunu"]=new[]{"Belirsiz","Pazartesi","Salı","Çarşamba","Perşembe","Cuma","Cumartesi","Pazar"},["comboBoxEditSevkGunu"]=new[]{"Belirsiz","Pazartesi","Salı","Çarşamba","Perşembe","Cuma","Cumartesi","Pazar"},["comboBoxEditRutGunu"]=new[]{"Belirsiz","Pazartesi","Salı","Çarşamba","Perşembe","Cuma","Cumartesi","Pazar"},["comboBoxEditRisklimitiDavranim"]=new[]{"İşleme Devam Edilecek","Kullanıcı Uyarılacak","İşlem Durdurulacak"},["comboBoxEditEirsaliyeSenaryo"]=new[]{"TEMELIRSALIYE"},["comboBoxEditEfaturaSenaryo"]=new[]{"TEMELFATURA","TICARIFATURA","IHRACAT","YOLCUBERABERFATURA","HKS","KAMU"}};
    /// <summary>
    /// Each value's id is its zero-based index, so Get("comboBoxEditCinsiyet") gives 0
    /// Belirtilmemiş, 1 Kadın, 2 Erkek, and inserting or reordering entries shifts ids. An unknown
    /// key throws KeyNotFoundException, and each call builds a new array.
    /// </summary>
    public static IReadOnlyList<CardOption> Get(string key)=>Values[key].Select((s,i)=>new CardOption(i.ToString(),s)).ToArray();
}
