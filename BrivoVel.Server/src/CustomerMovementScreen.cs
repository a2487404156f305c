/*
 * Declares the static column layout of the customer movements screen, served under
 * "/api/customer-movements". Each ScreenColumn pairs a key with a Turkish header, a width-like
 * number, a source field, a value kind ("boolean", "date", "text", "number" or "balance") and
 * Sortable, Filterable and DefaultVisible flags. Entries are listed in the order the screen
 * defines them.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Holds only the shared, read-only definition; it has no per-request state.
/// </summary>
internal static class CustomerMovementScreen
{
	/// <summary>
	/// The array is declared with size 59, so the initializer must contain exactly 59 entries or
	/// the code does not compile; adding or removing a column means changing that number too.
	/// HareketModul, PlasiyerId, HareketBelgeId and id are hidden by default, and every other
	/// column starts visible. Unlike the other entries, the key "id" maps to the field "ID".
	/// DinamikYuruyenBakiye is the only column that is neither sortable nor filterable. Bakiye,
	/// DovizliBakiye, DovizliBakiyeRapor and DinamikYuruyenBakiye use the "balance" kind rather
	/// than "number".
	/// </summary>
	internal static readonly ScreenDefinition Definition = new ScreenDefinition("customer-movements", "Cari Hareketleri", "/api/customer-movements", new ScreenColumn[59]
	{
		new ScreenColumn("GizliBelge", "G.B", 42, "GizliBelge", "boolean", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("MuhasebeLesti", "Muhasebeleşti", 62, "MuhasebeLesti", "boolean", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("No", "No", 120, "No", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("BelgeNo", "BelgeNo", 120, "BelgeNo", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("BlokeDurumu", "Bloke Durumu", 130, "BlokeDurumu", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("TuruSozel", "Türü", 120, "TuruSozel", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("CKodu", "Kodu", 106, "CKodu", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("CAdi", "Adı", 136, "CAdi", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Borc", "Borç", 87, "Borc", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Alacak", "Alacak", 85, "Alacak", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Bakiye", "Bakiye", 97, "Bakiye", "balance", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("PKodu", "Satış Tems(Plasiyer) Kodu", 120, "PKodu", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("PAdi", "Satış Tems(Plasiyer) Adı", 120, "PAdi", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Turu", "Tur Kodu", 120, "Turu", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("HareketModulSozel", "Hareket Modül", 120, "HareketModulSozel", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Vade", "Vade", 120, "Vade", "date", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizTutar", "Dövizli Toplam", 120, "DovizTutar", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizBorc", "Dövizli Borç", 120, "DovizBorc", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizAlacak", "Dövizli Alacak", 120, "DovizAlacak", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizliBakiye", "Dövizli Bakiye", 120, "DovizliBakiye", "balance", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("AcikTutar", "Kalan Tutar", 120, "AcikTutar", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("ProjeKodu", "Proje Kodu", 120, "ProjeKodu", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("ProjeAdi", "Proje Adı", 120, "ProjeAdi", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("OdemePlanlandi", "Odeme Planlandı", 120, "OdemePlanlandi", "boolean", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("OdemePlanlananTarih", "Ödeme Planlanan Tarih", 120, "OdemePlanlananTarih", "date", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("YuvarlamaTutari", "Yuvarlama Tutarı", 120, "YuvarlamaTutari", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("KontrolEdildi", "KontrolEdildi", 120, "KontrolEdildi", "boolean", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("KontrolTarihi", "Kontrol Tarihi", 120, "KontrolTarihi", "date", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("KontrolEden", "Kontrol Eden", 120, "KontrolEden", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Onaylandi", "Onaylandi", 120, "Onaylandi", "boolean", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("OnayTarihi", "Onay Tarihi", 120, "OnayTarihi", "date", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("Onaylayan", "Onaylayan", 120, "Onaylayan", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("AcikTutarOzelHesap", "Kalan Tutar (Ozel Hesap)", 120, "AcikTutarOzelHesap", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("KayitTarihi", "Ekleme Tarihi", 120, "KayitTarihi", "date", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("KaydedenKullanici", "Ekleyen", 120, "KaydedenKullanici", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DegistirmeTarihi", "Duzeltme Tarihi", 120, "DegistirmeTarihi", "date", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DegistirenKullanici", "Düzelten", 120, "DegistirenKullanici", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("SerbestCariAdi", "Serbest CariAdi", 120, "SerbestCariAdi", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("SerbestCariVkno", "Serbest CariVkno", 120, "SerbestCariVkno", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("BankaHesabi", "BankaHesabı", 120, "BankaHesabi", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("SubeKodu", "Şube Kodu", 120, "SubeKodu", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("SubeAdi", "Şube Adı", 120, "SubeAdi", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizTuruYaziRapor", "Rapor Döviz Türü", 120, "DovizTuruYaziRapor", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizKuruRapor", "Rapor Döviz Kuru", 120, "DovizKuruRapor", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizBorcRapor", "Rapor Döviz Borç", 120, "DovizBorcRapor", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizAlacakRapor", "Rapor Döviz Alacak", 120, "DovizAlacakRapor", "number", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DovizliBakiyeRapor", "Rapor Doviz Bakiye", 120, "DovizliBakiyeRapor", "balance", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("HareketModul", "HareketModul Kodu", 120, "HareketModul", "text", Sortable: true, Filterable: true, DefaultVisible: false),
		new ScreenColumn("PlasiyerId", "PlasiyerId", 120, "PlasiyerId", "text", Sortable: true, Filterable: true, DefaultVisible: false),
		new ScreenColumn("Aciklama", "Açıklama", 300, "Aciklama", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("HareketBelgeId", "HareketBelgeId", 120, "HareketBelgeId", "text", Sortable: true, Filterable: true, DefaultVisible: false),
		new ScreenColumn("id", "ID", 125, "ID", "text", Sortable: true, Filterable: true, DefaultVisible: false),
		new ScreenColumn("KurFarkinaDonustu", "Kur Farkına Dönüştü", 140, "KurFarkinaDonustu", "boolean", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("BolumKodu", "Şube / Bölüm Kodu", 120, "BolumKodu", "text", Sortable: true, Filterable: true, DefaultVisible: true),
		new ScreenColumn("DinamikYuruyenBakiye", "Yürüyen Bakiye", 150, "DinamikYuruyenBakiye", "balance", Sortable: false, Filterable: false, DefaultVisible: true)
	});
}
