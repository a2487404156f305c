/*
 * Request and response shapes for three exchanges: looking up a customer's license profile,
 * activating a license, and running a license check. The license settings object is shared by the
 * profile result, the activation request and the check result. Company lists and contract
 * acceptances travel with the requests. Several types override ToString to return fixed text, so
 * logging or string-formatting an instance does not reveal its credentials, key or details. String
 * and array properties start out empty rather than null.
 */
namespace BrivoVel.Contracts;

/// <summary>
/// Resolve checks these settings. Paket must be 0 to 2, both user counts must be 1 to 250, Revizyon
/// must not be negative, and EkModuller must be non-null, contain no duplicates, and list at most
/// 33 ids.
/// </summary>
public sealed class WebPlatformLisansAyarlari
{
    public int Paket { get; set; }
    public int KullaniciSayisi { get; set; } = 1;
    public int MobilKullaniciSayisi { get; set; } = 1;
    public string[] EkModuller { get; set; } = Array.Empty<string>();
    public int Revizyon { get; set; }
}

public sealed class WebPlatformLisansBilgiIstegi
{
    public int MusteriId { get; set; }
    public string Kullanici { get; set; } = "";
    public string Parola { get; set; } = "";
    public string VergiNoTckn { get; set; } = "";
    /// <summary>
    /// Returns a constant, so Parola and VergiNoTckn never show up in the string form.
    /// </summary>
    public override string ToString() => "Web App license profile request (credentials hidden)";
}

public sealed class WebPlatformLisansBilgiSonucu
{
    public int MusteriId { get; set; }
    public int SozlesmeSurumu { get; set; } = 1;
    public string Durum { get; set; } = "";
    public WebPlatformLisansAyarlari? Ayarlar { get; set; }
    public bool Kayitli { get; set; }
}

public sealed class WebPlatformLisansAktivasyonIstegi
{
    /// <summary>
    /// ProtokolSurumu starts at 1 unless the caller sets it.
    /// </summary>
    public int ProtokolSurumu { get; set; } = 1;
    public string IstekNo { get; set; } = "";
    public int MusteriId { get; set; }
    public string Kullanici { get; set; } = "";
    public string Parola { get; set; } = "";
    public string VergiNoTckn { get; set; } = "";
    public WebPlatformLisansAyarlari? Ayarlar { get; set; }
    public string LisansKayitNo { get; set; } = "";
    public string SunucuKimligi { get; set; } = "";
    public string SqlKimligi { get; set; } = "";
    public string SunucuIp { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string KullaniciAdi { get; set; } = "";
    public string UygulamaSurumu { get; set; } = "";
    public string Kaynak { get; set; } = "Web App";
    /// <summary>
    /// Both arrays start empty rather than null, so code that enumerates them needs no null check
    /// unless a caller assigns null.
    /// </summary>
    public WebPlatformLisansSirket[] Sirketler { get; set; } = Array.Empty<WebPlatformLisansSirket>();
    public WebPlatformSozlesmeOnayi[] Sozlesmeler { get; set; } = Array.Empty<WebPlatformSozlesmeOnayi>();
    public override string ToString() => "Web App activation request (credentials and details hidden)";
}

public sealed class WebPlatformSozlesmeOnayi
{
    public string Tur { get; set; } = "";
    public string Surum { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public bool KabulEdildi { get; set; }
    public DateTime KabulTarihiUtc { get; set; }
}

public sealed class WebPlatformLisansAktivasyonSonucu
{
    public int MusteriId { get; set; }
    public string LisansKayitNo { get; set; } = "";
    public string SqlKimligi { get; set; } = "";
    public string LisansAnahtari { get; set; } = "";
    /// <summary>
    /// Starts as a new instance, so Dogrulama is not null unless a caller assigns null to it.
    /// </summary>
    public WebPlatformLisansKontrolSonucu Dogrulama { get; set; } = new();
    public override string ToString() => "Web App activation response (license key hidden)";
}

public sealed class WebPlatformLisansKontrolIstegi
{
    public int ProtokolSurumu { get; set; } = 1;
    public string IstekNo { get; set; } = "";
    public bool Aktivasyon { get; set; }
    public string LisansAnahtari { get; set; } = "";
    public string SunucuKimligi { get; set; } = "";
    public string SqlKimligi { get; set; } = "";
    public string SunucuIp { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string KullaniciAdi { get; set; } = "";
    public string ErpKullaniciAdi { get; set; } = "";
    public string UygulamaSurumu { get; set; } = "";
    public string Kaynak { get; set; } = "Web App";
    public WebPlatformLisansSirket[] Sirketler { get; set; } = Array.Empty<WebPlatformLisansSirket>();
    public override string ToString() => "Web App SOAP license request (details hidden)";
}

public sealed class WebPlatformLisansSirket
{
    /// <summary>
    /// Yil is nullable, so a company entry can be sent without a year.
    /// </summary>
    public int? Yil { get; set; }
    public int Id { get; set; }
    public string Kod { get; set; } = "";
    public string Unvan { get; set; } = "";
}

public sealed class WebPlatformLisansKontrolSonucu
{
    public int ProtokolSurumu { get; set; } = 1;
    public string IstekNo { get; set; } = "";
    public string SunucuKimligi { get; set; } = "";
    public string Durum { get; set; } = "";
    public string Mesaj { get; set; } = "";
    public DateTime SunucuZamaniUtc { get; set; }
    public DateTime? SonAktifTarihiUtc { get; set; }
    public DateTime? LisansBitisTarihiUtc { get; set; }
    /// <summary>
    /// These two properties default to 15 and 7 when not set. The three date properties above are
    /// nullable, so they can be absent, while SunucuZamaniUtc always has a value.
    /// </summary>
    public int KontrolAraligiDakika { get; set; } = 15;
    public int ToleransGun { get; set; } = 7;
    public WebPlatformLisansAyarlari? Ayarlar { get; set; }
    public int KullaniciSayisi { get; set; }
    public string MerkezGorduguIp { get; set; } = "";
}
