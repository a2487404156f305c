using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Static definition of the customer movement grid: its key, title, data endpoint and columns.
/// </summary>
internal static class CustomerMovementScreen
{
	/// <summary>
	/// The declared size 59 must equal the number of entries, or the initializer does not compile.
	/// For each column the arguments are key, header, width, field, value kind, then the sort,
	/// filter and template flags. Key and field are the same name everywhere except "id", whose
	/// field is "ID", so the casing differs on purpose in the code as it stands. Keys are all
	/// distinct. The value kinds used are boolean, date, text, number and balance. Balance marks
	/// Bakiye, DovizliBakiye, DovizliBakiyeRapor and DinamikYuruyenBakiye. Columns ending in Rapor
	/// repeat the currency fields as a second set. HareketModul, PlasiyerId, HareketBelgeId and id
	/// are the only columns with template rendering off, while their text counterparts such as
	/// HareketModulSozel keep it on. DinamikYuruyenBakiye is the only column that can be neither
	/// sorted nor filtered. A new column needs a new entry here and a matching change to the
	/// declared size.
	/// </summary>
	internal static readonly ScreenDefinition Definition = new ScreenDefinition("customer-movements", "Cari Hareketleri", "/api/customer-movements", new ScreenColumn[59]
	{
		new ScreenColumn("GizliBelge", "G.B", 42, "GizliBelge", "boolean", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("MuhasebeLesti", "Muhasebeleşti", 62, "MuhasebeLesti", "boolean", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("No", "No", 120, "No", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("BelgeNo", "BelgeNo", 120, "BelgeNo", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("BlokeDurumu", "Bloke Durumu", 130, "BlokeDurumu", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("TuruSozel", "Türü", 120, "TuruSozel", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("CKodu", "Kodu", 106, "CKodu", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("CAdi", "Adı", 136, "CAdi", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Borc", "Borç", 87, "Borc", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Alacak", "Alacak", 85, "Alacak", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Bakiye", "Bakiye", 97, "Bakiye", "balance", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("PKodu", "Satış Tems(Plasiyer) Kodu", 120, "PKodu", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("PAdi", "Satış Tems(Plasiyer) Adı", 120, "PAdi", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Turu", "Tur Kodu", 120, "Turu", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("HareketModulSozel", "Hareket Modül", 120, "HareketModulSozel", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Vade", "Vade", 120, "Vade", "date", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizTutar", "Dövizli Toplam", 120, "DovizTutar", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizBorc", "Dövizli Borç", 120, "DovizBorc", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizAlacak", "Dövizli Alacak", 120, "DovizAlacak", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizliBakiye", "Dövizli Bakiye", 120, "DovizliBakiye", "balance", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("AcikTutar", "Kalan Tutar", 120, "AcikTutar", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("ProjeKodu", "Proje Kodu", 120, "ProjeKodu", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("ProjeAdi", "Proje Adı", 120, "ProjeAdi", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("OdemePlanlandi", "Odeme Planlandı", 120, "OdemePlanlandi", "boolean", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("OdemePlanlananTarih", "Ödeme Planlanan Tarih", 120, "OdemePlanlananTarih", "date", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("YuvarlamaTutari", "Yuvarlama Tutarı", 120, "YuvarlamaTutari", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("KontrolEdildi", "KontrolEdildi", 120, "KontrolEdildi", "boolean", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("KontrolTarihi", "Kontrol Tarihi", 120, "KontrolTarihi", "date", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("KontrolEden", "Kontrol Eden", 120, "KontrolEden", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Onaylandi", "Onaylandi", 120, "Onaylandi", "boolean", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("OnayTarihi", "Onay Tarihi", 120, "OnayTarihi", "date", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("Onaylayan", "Onaylayan", 120, "Onaylayan", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("AcikTutarOzelHesap", "Kalan Tutar (Ozel Hesap)", 120, "AcikTutarOzelHesap", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("KayitTarihi", "Ekleme Tarihi", 120, "KayitTarihi", "date", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("KaydedenKullanici", "Ekleyen", 120, "KaydedenKullanici", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DegistirmeTarihi", "Duzeltme Tarihi", 120, "DegistirmeTarihi", "date", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DegistirenKullanici", "Düzelten", 120, "DegistirenKullanici", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("SerbestCariAdi", "Serbest CariAdi", 120, "SerbestCariAdi", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("SerbestCariVkno", "Serbest CariVkno", 120, "SerbestCariVkno", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("BankaHesabi", "BankaHesabı", 120, "BankaHesabi", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("SubeKodu", "Şube Kodu", 120, "SubeKodu", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("SubeAdi", "Şube Adı", 120, "SubeAdi", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizTuruYaziRapor", "Rapor Döviz Türü", 120, "DovizTuruYaziRapor", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizKuruRapor", "Rapor Döviz Kuru", 120, "DovizKuruRapor", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizBorcRapor", "Rapor Döviz Borç", 120, "DovizBorcRapor", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizAlacakRapor", "Rapor Döviz Alacak", 120, "DovizAlacakRapor", "number", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DovizliBakiyeRapor", "Rapor Doviz Bakiye", 120, "DovizliBakiyeRapor", "balance", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("HareketModul", "HareketModul Kodu", 120, "HareketModul", "text", canSort: true, canFilter: true, canRenderTemplate: false),
		new ScreenColumn("PlasiyerId", "PlasiyerId", 120, "PlasiyerId", "text", canSort: true, canFilter: true, canRenderTemplate: false),
		new ScreenColumn("Aciklama", "Açıklama", 300, "Aciklama", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("HareketBelgeId", "HareketBelgeId", 120, "HareketBelgeId", "text", canSort: true, canFilter: true, canRenderTemplate: false),
		new ScreenColumn("id", "ID", 125, "ID", "text", canSort: true, canFilter: true, canRenderTemplate: false),
		new ScreenColumn("KurFarkinaDonustu", "Kur Farkına Dönüştü", 140, "KurFarkinaDonustu", "boolean", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("BolumKodu", "Şube / Bölüm Kodu", 120, "BolumKodu", "text", canSort: true, canFilter: true, canRenderTemplate: true),
		new ScreenColumn("DinamikYuruyenBakiye", "Yürüyen Bakiye", 150, "DinamikYuruyenBakiye", "balance", canSort: false, canFilter: false, canRenderTemplate: true)
	});
}
