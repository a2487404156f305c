/*
 * Builds the column and mode definitions for the online reconciliation and survey screens. Mode
 * lookup resolves a key against a fixed table and rejects unknown keys. Column lists start from
 * hard-coded defaults per mode and may be overridden by a JSON file read lazily on first use, with
 * sensitive fields filtered out by Public. Target columns use the same JSON file under a
 * "-targets" key, then gain extra columns for two modes.
 */
using System.Collections.Frozen;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Omitted arguments default to a visible "text" column 150 wide with no Expression.
/// </summary>
internal sealed record OnlineColumn(string Field, string Title, string Kind = "text", int Width = 150,
    bool Visible = true, string? Expression = null);
internal static class OnlineReconciliationCatalog
{
    /// <summary>
    /// Each entry's first argument is the key that Mode matches; the keys here are unique, so
    /// SingleOrDefault finds at most one.
    /// </summary>
    internal static readonly OnlineMode[] Modes =
    [
        new("customer","25-1","Cari Hesap Mutabakatları Online","FormOnlineCariHesapMutabakatlari","OnlineCariHesapMutabakati"),
        new("babs","25-2","Ba Bs Mutabakatları Online","FormOnlineBaBsMutabakatlari","OnlineBaBsMutabakati"),
        new("other","25-3","Diger Mutabakatlar Online","FormOnlineFiyatFarkiMutabakatlari","OnlineButceHesapMutabakati"),
        new("settings","25-4","Online Mutabakat Parametreleri","FormOnlineMutabakatParametreleri","OnlineMutabakatParametreleri"),
        new("survey","25-5","Online Anket Araması","FormOnlineAnketAramasi","OnlineAnketArama"),
        new("templates","25-6","Online Anket Şablonları","FormOnlineAnketSablonlari","OnlineAnketSablon")
    ];
    /// <summary>
    /// Field names that Public hides from column lists; all four also appear in Settings.
    /// </summary>
    internal static readonly string[] Secrets = ["MailParola","WebParola","AramaWriterKey","AramaAdminKey"];
    internal static readonly string[] Settings =
    [
        "MailYaziButce","MailAdresi","FirmaUnvani","MailKullaniciAdi","MailServer",
        "MailYaziAna","MailYaziAnaBaBs","MutabakatAdresi","MailParola","MailPort","MailSsl",
        "UseDefaultCreadential","WebKullaniciAdi","WebParola","AramaAktif","AramaApiAdresi",
        "AramaTenantId","AramaWriterKey","AramaAdminKey"
    ]
    ;
    /// <summary>
    /// The file is read and parsed only once, on the first access to Value. A missing or malformed
    /// file throws there, and Lazy in its default mode caches that exception for later calls.
    /// </summary>
    private static readonly Lazy<Dictionary<string,OnlineColumn[]>> sourceColumns = new(() =>
        JsonSerializer.Deserialize<Dictionary<string,OnlineColumn[]>>(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory,"Configuration","online-reconciliation.json")))!);
    /// <summary>
    /// An unknown key throws a CardRuleException carrying 400 rather than returning null.
    /// </summary>
    internal static OnlineMode Mode(string key)
        => Modes.SingleOrDefault(m => m.Key==key)
           ?? throw new CardRuleException("E-Mutabakat modu geçersiz.",400,null);

    /// <summary>
    /// When the JSON file has an entry for the mode, that entry decides which columns appear and in
    /// what order. Base columns it leaves out are dropped.
    /// </summary>
    internal static OnlineColumn[] Columns(string mode)
    {
        var basis = BaseColumns(mode);
        // Without a JSON entry, the hard-coded list is returned as is, without the Public filter.
        if (!sourceColumns.Value.TryGetValue(mode,out var source)) return basis;
        return source.Where(c=>Public(c.Field)).Select(c=>{
            var b=basis.FirstOrDefault(x=>x.Field==c.Field);
            // For a field that is also a base column, the base Title and Kind win and the wider
            // width is kept, so JSON width 100 against base 260 gives 260. Visible and Expression
            // stay as the JSON has them.
            return b is null?c:c with{Title=b.Title,Kind=b.Kind,Width=Math.Max(c.Width,b.Width)};
        }).ToArray();
    }
    internal static OnlineColumn[] TargetColumns(string mode)
    {
        // ToList copies the cached array, so the Adds below never change the shared JSON data.
        var columns=sourceColumns.Value.GetValueOrDefault(mode+"-targets")?.ToList()
            ??
        [
            new OnlineColumn("CariKodu","Cari Kodu",Width:150),new OnlineColumn("CariAdi","Cari Adı",Width:220),
            new OnlineColumn("CepTel","Cep Telefonu",Width:150),new OnlineColumn("Tel","Telefon",Width:150),
            new OnlineColumn("Email","E-posta",Width:220)
        ];
        // These two columns are appended for customer and survey whether or not the JSON list
        // already has a field of that name.
        if(mode=="customer" || mode=="survey")columns.Add(new OnlineColumn("Kaynak","Kaynak",Width:80));
        if(mode=="customer" || mode=="survey")columns.Add(new OnlineColumn("KisiAdi","Kişi",Width:140));
        return columns.ToArray();
    }
    /// <summary>
    /// Only settings, templates and survey have their own lists. Every other key, including
    /// customer, babs and other, gets the shared list, and the spread inserts a customer- or
    /// babs-specific block after OnayRedDurumAciklama. For other, that block is empty.
    /// </summary>
    internal static OnlineColumn[] BaseColumns(string mode) => mode switch
    {
        "settings"=>[new("Turu","Parametre Grubu","parameterType",150),new("FirmaUnvani","Firma Ünvanı",Width:240),new("MailAdresi","E-posta"),new("AramaAktif","Arama Aktif","boolean",150)],
        "templates"=>[new("Adi","Şablon",Width:260),new("SoruSayisi","Soru Sayısı","decimal",150),new("Aktif","Aktif","boolean",150),new("Olusturan","Oluşturan","text",200),new("OlusturmaTarihi","Oluşturma Tarihi","date",150,false)],
        "survey"=>[new("AnketAdi","Anket",Width:210),new("CariKodu","Cari Kodu"),new("CariAdi","Cari Adı",Width:250),new("Telefon","Telefon",Width:150),new("YzDurumu","Durum",Width:230),new("TaskStatus","Görev Durumu","text",150,false),new("DetailResult","Sonuç",Width:150),new("AttemptCount","Deneme","decimal",150),new("GonderimZamani","Gönderim Zamanı","date",150),new("SonucZamani","Sonuç Zamanı","date"),new("OlusturmaTarihi","Oluşturma Tarihi","date"),new("OlusturmaZamani","Oluşturma Zamanı","date"),new("Olusturan","Oluşturan")],
        _=>[new("MutabakatTarihi","Mutabakat Tarihi","date"),new("CariKodu","Cari Kodu",Width:150),new("CariAdi","Cari Adı",Width:260),new("Email","E-posta",Width:220),new("OnayRedDurumAciklama","Onay / Red",Width:210),
            ..(mode=="customer"
            ? new OnlineColumn[]{new("MutabakatBakiye","Mutabakat Bakiyesi (TL)","decimal"),new("GuncelBakiye","Güncel Bakiye (TL)","decimal"),new("GuncelBakiyeDovizli","Dövizli Bakiye","decimal",150),new("GuncelBakiyeDovizTuru","Döviz","text",150),new("MutabakatGonderimTuru","Gönderim Türü"),new("MutabakatTelNo","Arama Telefonu"),new("YzDurumu","Arama Durumu",Width:230)}
            :mode=="babs"
            ? new OnlineColumn[]{new("BaBsAy","Ay"),new("BaBsYil","Yıl"),new("MutabakatBaAdet","Ba Adet","decimal"),new("MutabakatBaTutar","Ba Tutarı (TL)","decimal"),new("MutabakatBsAdet","Bs Adet","decimal"),new("MutabakatBsTutar","Bs Tutarı (TL)","decimal"),new("KontrolBaAdet","Kontrol Ba Adet","decimal",150,false),new("KontrolBaTutar","Kontrol Ba Tutarı (TL)","decimal",150,false),new("KontrolBsAdet","Kontrol Bs Adet","decimal",150,false),new("KontrolBsTutar","Kontrol Bs Tutarı (TL)","decimal",150,false)}
            :[]),
            new("GonderimZamani","Gönderim Zamanı","date"),new("OnayRedZamani","Onay / Red Zamanı","date"),new("OnayRedAciklamasi","Onay / Red Açıklaması",Width:250),new("SonYanitlamaZamani","Son Yanıtlama Zamanı","date"),new("LinkTiklandi","Link Tıklandı","boolean",150,false),new("LinkTiklamaZamani","Link Tıklama Zamanı","date",150,false),new("MailHatasi","E-posta Hatası",Width:230),new("VergiNo","Vergi No","text",150,false),new("Tel","Telefon","text",150,false),new("WebeGonderildi","Web'e Gönderildi","boolean",150,false),new("MailgonderimSayisi","E-posta Sayısı","decimal",150,false),new("MutabakatDosyaAdi","Mutabakat Dosyası","text",150,false),new("ExtreDosyaAdi","Ekstre Dosyası","text",150,false),new("MutabakatDosyaAdiOnayli","Onaylı Dosya","text",150,false)]
    };
    /// <summary>
    /// Hides the Secrets names, MutabakatMailKey, MutabakatDosyaOnayli and any name ending exactly
    /// in "Dosya" (ordinal, case-sensitive). "MutabakatDosyaAdi" therefore passes.
    /// </summary>
    internal static bool Public(string name)=>!Secrets.Contains(name) && name!="MutabakatMailKey" && !name.EndsWith("Dosya",StringComparison.Ordinal) && name!="MutabakatDosyaOnayli";
}
