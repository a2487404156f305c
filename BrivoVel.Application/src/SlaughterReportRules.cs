/*
 * Maps a slaughter report mode (1, 2 or 3) to a program code and title, and checks report and
 * print filters before use. Validate(type, filter) calls Program to reject unknown modes, then
 * checks dates, text limits, per-mode filter rules and value ranges. The print check first
 * requires module 30 with a slaughter filter, runs the report check, then requires the print scope
 * to match it. Columns lists each data column with a type tag, and the three name arrays hold one
 * name per non-negative value the matching filter allows.
 */
namespace BrivoVel.Application;

public static class SlaughterReportRules
{
    /// <summary>
    /// Only modes 1, 2 and 3 map to a code; any other value throws, which is what Validate relies
    /// on.
    /// </summary>
    public static string Program(int type) => type switch
    {
        1 => "14-2-5",
        2 => "14-2-6",
        3 => "14-2-8",
        _ => throw new ArgumentException("Mezbaa rapor modu geçersiz.")
    };

    /// <summary>
    /// Accepts the same three modes as Program and throws the same message for any other.
    /// </summary>
    public static string Title(int type) => type switch
    {
        1 => "Besici Ve Kasap Raporu",
        2 => "Kesim Destek Raporu",
        3 => "Genel Kesim Dökümü",
        _ => throw new ArgumentException("Mezbaa rapor modu geçersiz.")
    };

    public static void Validate(int type, SlaughterReportFilter filter)
    {
        // The result is discarded; the call exists only to throw on a mode outside 1–3.
        Program(type);
        // Equal From and To dates pass, but To before From fails; a null Breeder or one longer
        // than 4000 characters fails, and so does a negative customer id.
        if (filter.From.Year < 1753 || filter.To.Year < 1753 || filter.To < filter.From || filter.Breeder is null || filter.Breeder.Length > 4000 || filter.CustomerId < 0)
            throw new ArgumentException("Mezbaa rapor tarihlerini ve seçimlerini kontrol edin.");
        // Mode 2 must keep CustomerId at 0; modes 1 and 2 must keep General and Offal at -1 and
        // AnimalGroup at 0, the record defaults, so only mode 3 may change them. For example, mode
        // 1 with Offal 2 fails here.
        var invalidKind = (type == 2 && filter.CustomerId != 0) || (type != 3 && (filter.General != -1 || filter.Offal != -1 || filter.AnimalGroup != 0));
        // Range checks: General allows -1..2, Offal -1..5 and AnimalGroup 0..2, so mode 3 with
        // Offal 6 still fails.
        var invalidGeneral = filter.General is < -1 or > 2;
        var invalidOffal = filter.Offal is < -1 or > 5;
        var invalidGroup = filter.AnimalGroup is < 0 or > 2;
        if (invalidKind || invalidGeneral || invalidOffal || invalidGroup)
            throw new ArgumentException("Bu mezbaa raporunda kullanılamayan bir filtre gönderildi.");
    }

    public static void Validate(ReportPrintFilter filter)
    {
        // Only module 30 with a slaughter filter attached gets past this point.
        if (filter.Module != 30 || filter.Slaughter is null)
            throw new ArgumentException("Önce mezbaa raporu filtrelerini seçin.");
        Validate(filter.Type, filter.Slaughter);
        // DateOnly.FromDateTime drops the time of day, so only the calendar days must match.
        // DocumentId and CustomerId must be 0, Visibility exactly "all", and each id array null or
        // empty.
        if (filter.From != DateOnly.FromDateTime(filter.Slaughter.From) ||
            filter.To != DateOnly.FromDateTime(filter.Slaughter.To) ||
            filter.DocumentId != 0 || filter.CustomerId != 0 || filter.Visibility != "all" ||
            (filter.Departments is { Length: > 0 }) || filter.MaterialIds is { Length: > 0 } ||
            filter.CashIds is { Length: > 0 } || filter.ProjectIds is { Length: > 0 })
            throw new ArgumentException("Mezbaa rapor filtresi ile baskı kapsamı uyuşmuyor.");
    }

    /// <summary>
    /// Each entry pairs a column name with a type tag from int, string, dateTime, boolean or
    /// decimal.
    /// </summary>
    public static readonly ReportDataColumn[] Columns =
    [
        new("Id","int"),new("SirketKodu","string"),new("KupeNo","string"),new("TurId","int"),new("Tur","string"),
        new("Aciklama","string"),new("GirisTarihi","dateTime"),new("ResmiGirisTarihi","dateTime"),new("CariId","int"),
        new("CariKodu","string"),new("CariAdi","string"),new("VeterinerPasaportVar","boolean"),new("VeterinerDinlenmeSuresi","int"),
        new("VeterinerResmiOnay","boolean"),new("VeterinerGenelDavranis","string"),new("VeterinerGenelSaglikDurumu","string"),
        new("VeterinerEkDinlenmeGereklimi","boolean"),new("DurumKabulRed","boolean"),new("VeterinerNakliyeUygun","boolean"),
        new("VeterinerKontroluYapanKullId","int"),new("KesimYapildi","boolean"),new("KesimZamani","dateTime"),
        new("KesimYapanKullId","int"),new("KesimYapanKullaniciAdiSoyadi","string"),new("KesimSonrasiMuayeneYapildi","boolean"),
        new("KesimSonrasiMuayeneOnayi","boolean"),new("KesimSonrasiMuayeneZamani","dateTime"),new("TartimYapildi","boolean"),
        new("TartimYapanKullId","int"),new("TartimYapanKullaniciAdiSoyadi","string"),new("TartimZamani","dateTime"),
        new("SevkEdildi","boolean"),new("SevkYapanKullId","int"),new("SevkYapanKullaniciAdiSoyadi","string"),
        new("Depolandi","boolean"),new("DepolayanKullId","int"),new("DepolayanKullaniciAdiSoyadi","string"),
        new("SicakTartimKg","decimal"),new("SogukTartimKg","decimal"),new("BarkodNo","string"),new("SicakTartimKgNet","decimal"),
        new("SogukTartimKgNet","decimal"),new("HayvanYagli","boolean"),new("VeterinerKontroluYapanKullAdiSoyadi","string"),
        new("BesiciTckNo","string"),new("BesiciAdiSoyadi","string"),new("HayvanDogumTarihi","dateTime"),
        new("KucukbasAdet","decimal"),new("KesimSonrasiVeterinerKontrolYapildi","boolean"),
        new("KesimSonrasiVeterinerKontrolYapan","string"),new("KesimSonrasiVeterinerKontrolZamani","dateTime"),
        new("KesimSonrasiVeterinerKontrolDurum","string"),new("KesimSonrasiVeterinerKontrolDurumKodu","int"),
        new("CariKasapNoOzelKod1","string"),new("ResmiBarkodNo","string"),new("VeterinerGenelSakatatSaglikDurumu","string"),
        new("KesimSonrasiVeterinerKontrolSakatatDurum","string"),
        new("KesimSonrasiVeterinerKontrolSakatatDurumKodu","int"),
        new("BesiciIsletmeNo","string"),new("Kalite","string"),
        new("Etiket1Basim","boolean"),new("Etiket2Basim","boolean"),new("Etiket3Basim","boolean"),
        new("Etiket4Basim","boolean"),new("Etiket5Basim","boolean"),new("EtiketAdi1","string"),
        new("EtiketAdi2","string"),new("EtiketAdi3","string"),new("EtiketAdi4","string"),new("EtiketAdi5","string")
    ];

    public static readonly string[] GeneralNames = ["Serbest", "Kavurma", "İmha"];
    public static readonly string[] OffalNames = ["Serbest", "K.Ciğer İmha", "Sakatat İmha", "Yürek İmha", "Perde İmha", "Yağ Bağırsak İmha"];
    public static readonly string[] AnimalGroupNames = ["Tümü", "Küçükbaş", "Büyükbaş"];
}

/// <summary>
/// With the defaults shown, a filter built with only From and To passes the per-mode checks in
/// every mode.
/// </summary>
public sealed record SlaughterReportFilter(DateTime From, DateTime To, string Breeder = "", int CustomerId = 0,
    int General = -1, int Offal = -1, int AnimalGroup = 0);
