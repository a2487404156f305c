/*
 * Scores one returned-invoice line against the customer's past sales and derives category summary
 * ratios. Evaluate reads figures already filled on an IadeAnalizSatiri, such as the match id, sale
 * count, quantities, prices and last purchase date. It writes back a level from 0 to 3, a warning
 * text and a note text. Difference totals price differences over rows, CategoryRatios fills
 * percentages on a KategoriOzetSatiri, and KelimeleriAyir splits a product name into lowercase
 * search words using Turkish casing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>
/// Gelen iade faturasını geçmiş satışlarla karşılaştıran saf iş kuralı modeli.
/// </summary>
[ExcludeFromCodeCoverage]
public static class IncomingReturnAnalysisRules
{
	public class IadeAnalizSatiri
	{
		public string FaturaKodu { get; set; }
		public string FaturaAdi { get; set; }
		public string FaturaBarkod { get; set; }
		public string FaturaAliciKodu { get; set; }
		public decimal FaturaMiktar { get; set; }
		public string FaturaBrm { get; set; }
		public decimal FaturaNetBirimFiyat { get; set; }
		public decimal FaturaNetTutar { get; set; }
		public decimal FaturaKdvTutar { get; set; }
		public string EslesmeSekli { get; set; }
		public int MalzemeId { get; set; }
		public string AnaUrunKodu { get; set; }
		public string AnaUrunAdi { get; set; }
		public DateTime? SonAlimTarihi { get; set; }
		public int GunOnce { get; set; }
		public decimal BuYilMiktar { get; set; }
		public decimal GecenYilMiktar { get; set; }
		public decimal ToplamMiktar { get; set; }
		public int SatisSayisi { get; set; }
		public decimal OrtalamaMiktar { get; set; }
		public decimal OrtalamaNetFiyat { get; set; }
		public decimal SonSatisNetFiyat { get; set; }
		public decimal GecenYilSonSatisNetFiyat { get; set; }
		/// <summary>
		/// Multiplied by FaturaMiktar in Difference; neither this nor FiyatFarkYuzde is computed in
		/// this class.
		/// </summary>
		public decimal FiyatFarki { get; set; }
		public decimal FiyatFarkYuzde { get; set; }
		public string Uyari { get; set; }
		public string Irdeleme { get; set; }
		/// <summary>
		/// Set by Evaluate to the highest level any triggered rule reached.
		/// </summary>
		public int UyariSeviye { get; set; }
	}

	/// <summary>Kategori bazında satış, iade ve alınan hizmet tutarlarının özet satırı.</summary>
	public class KategoriOzetSatiri
	{
		public string KategoriKodu { get; set; }
		public string KategoriAdi { get; set; }
		public decimal SatisTutari { get; set; }
		public decimal IadeTutari { get; set; }
		public decimal IadeYuzde { get; set; }
		public decimal BuBelgeIade { get; set; }
		public decimal BelgeIleIade { get; set; }
		public decimal BelgeIleIadeYuzde { get; set; }
		public decimal AlinanHizmetTutari { get; set; }
		public decimal HizmetCiroOrani { get; set; }
		public bool ToplamSatir { get; set; }
	}

	/// <summary>Ciro içindeki payları hesaplar; satış sıfırsa pay anlamsız olduğu için sıfır kalır.</summary>
	public static void CategoryRatios(KategoriOzetSatiri satir)
	{
		// The combined return includes this document: sales 1000, earlier returns 50 and this
		// document 30 give IadeYuzde 5 and BelgeIleIadeYuzde 8.
		satir.BelgeIleIade = satir.IadeTutari + satir.BuBelgeIade;
		// With zero sales the three percentages are not assigned, so they keep their previous
		// value, which is 0 on a fresh row.
		if (satir.SatisTutari != 0)
		{
			satir.IadeYuzde = satir.IadeTutari / satir.SatisTutari * 100;
			satir.BelgeIleIadeYuzde = satir.BelgeIleIade / satir.SatisTutari * 100;
			satir.HizmetCiroOrani = satir.AlinanHizmetTutari / satir.SatisTutari * 100;
		}
	}

	/// <summary>
	/// Malzeme adını aramadan önce kelimelere bölen ortak kural.
	/// Noktalama ve ayraç karakterlerinden bölünür;
	/// tek karakterlik parçalar elenir, yinelenenler ve büyük/küçük-harf farkı göz ardı edilir.
	/// </summary>
	public static List<string> KelimeleriAyir(string? metin)
	{
		var sonuc = new List<string>();
		if (string.IsNullOrWhiteSpace(metin)) return sonuc;
		// Lowercasing happens before the duplicate check, so words differing only in case
		// collapse; "Vida M8-vida x" gives ["vida", "m8"], with "x" dropped as a single character.
		foreach (var parca in metin.ToLower(TrKultur).Split(KelimeAyiricilari, StringSplitOptions.RemoveEmptyEntries))
		{
			var kelime = parca.Trim();
			if (kelime.Length >= 2 && !sonuc.Contains(kelime)) sonuc.Add(kelime);
		}
		return sonuc;
	}

	// Türkçe büyük/küçük-harf kuralı: "I"->"ı", "İ"->"i" dönüşümü için ayraç/karşılaştırma
	// daima Türkçe kültürle çalışmalı; geçerli makine diline bırakılırsa sonuç değişir.
	static readonly CultureInfo TrKultur = new("tr-TR");
	/// <summary>
	/// Characters outside this list, including digits, stay inside words.
	/// </summary>
	static readonly char[] KelimeAyiricilari = [' ', '\t', '\r', '\n', '-', '/', '\\', '.', ',', ';', ':', '_', '+', '*', '(', ')', '[', ']', '{', '}', '"', '\'', '|', '&', '#', '%', '=', '?', '!'];

	/// <summary>
	/// Bu kural seti uyarı seviyesini (0=yok,1=hafif,2=orta,3=yüksek) belirler.
	/// </summary>
	public static void Evaluate(IadeAnalizSatiri satir, int customerId)
	{
		var uyarilar = new List<string>();
		var notlar = new List<string>();
		var seviye = 0;

		// The first three checks are exclusive in this order, so an unmatched product hides a
		// missing customer; only a matched product with a customer and at least one sale reaches
		// the quantity, price and date checks.
		if (satir.MalzemeId <= 0)
		{
			uyarilar.Add("Ürün eşleşmedi");
			notlar.Add("Fatura kalemi barkod, kod, alıcı kodu ve ürün adı ile bulunamadı. Ana ürünü elle seçiniz.");
			seviye = Math.Max(seviye, 3);
		}
		else if (customerId <= 0)
		{
			uyarilar.Add("Müşteri seçilmedi");
			notlar.Add("Satış geçmişi için cari seçiniz.");
			seviye = Math.Max(seviye, 2);
		}
		else if (satir.SatisSayisi == 0)
		{
			uyarilar.Add("Müşteri bu ürünü hiç almamış");
			notlar.Add("Bu yıl ve geçen yıl şirketinde aynı cari kodu / malzeme kodu ile satış bulunamadı. İade şüpheli.");
			seviye = Math.Max(seviye, 3);
		}
		else
		{
			// A quantity over the total purchase gives level 3 and skips the this-year check; a
			// zero or negative invoice quantity skips both.
			if (satir.FaturaMiktar > 0 && satir.FaturaMiktar > satir.ToplamMiktar)
			{
				uyarilar.Add("İade miktarı toplam alımdan fazla");
				notlar.Add($"Faturadaki {satir.FaturaMiktar:N2} miktar, müşterinin toplam aldığı {satir.ToplamMiktar:N2} miktardan büyük.");
				seviye = Math.Max(seviye, 3);
			}
			else if (satir.FaturaMiktar > 0 && satir.FaturaMiktar > satir.BuYilMiktar)
			{
				uyarilar.Add("İade miktarı bu yıl alımdan fazla");
				notlar.Add($"Bu yıl alınan {satir.BuYilMiktar:N2} miktarın üzerinde iade kesilmiş.");
				seviye = Math.Max(seviye, 2);
			}

			// Runs only when both prices are positive and uses the absolute percentage, so -7.3
			// becomes 7.3 and falls in the level 2 band.
			if (satir.SonSatisNetFiyat > 0 && satir.FaturaNetBirimFiyat > 0)
			{
				var fiyatFarki = Math.Abs(satir.FiyatFarkYuzde);
				if (fiyatFarki >= 10)
				{
					uyarilar.Add($"Net fiyat farkı %{fiyatFarki:N1}");
					notlar.Add($"Son satış net {satir.SonSatisNetFiyat:N4}, faturada net {satir.FaturaNetBirimFiyat:N4}.");
					seviye = Math.Max(seviye, 3);
				}
				else if (fiyatFarki >= 5)
				{
					uyarilar.Add($"Net fiyat farkı %{fiyatFarki:N1}");
					notlar.Add("Son satış net fiyatı ile iade faturası net fiyatı arasında belirgin fark var.");
					seviye = Math.Max(seviye, 2);
				}
				else if (fiyatFarki > 0.5m)
				{
					// Differences above 0.5 and below 5 raise level 1 with only a note, so Uyari
					// can still read "Uygun" at level 1.
					notlar.Add($"Fiyat farkı düşük ({satir.FiyatFarkYuzde:N2}%). Kontrol edilebilir.");
					seviye = Math.Max(seviye, 1);
				}
				else
				{
					notlar.Add("Fatura net fiyatı son satış net fiyatı ile uyumlu.");
				}
			}

			if (satir.SonAlimTarihi.HasValue)
			{
				notlar.Add($"Son alım: {satir.SonAlimTarihi.Value:dd.MM.yyyy} ({satir.GunOnce} gün önce).");
				// 180 days or more gives level 2 and 90 to 179 gives level 1; for example, 120
				// days adds the 90-day warning.
				if (satir.GunOnce >= 180)
				{
					uyarilar.Add("Son alım 6 aydan eski");
					seviye = Math.Max(seviye, 2);
				}
				else if (satir.GunOnce >= 90)
				{
					uyarilar.Add("Son alım 90 günden eski");
					seviye = Math.Max(seviye, 1);
				}
			}

			notlar.Add($"Bu yıl {satir.BuYilMiktar:N2}, geçen yıl {satir.GecenYilMiktar:N2}, toplam {satir.ToplamMiktar:N2}, ortalama {satir.OrtalamaMiktar:N2} ({satir.SatisSayisi} satış).");
		}

		satir.UyariSeviye = seviye;
		// With no warnings the text is "Uygun", otherwise the warnings joined by " | "; notes are
		// joined with single spaces.
		satir.Uyari = uyarilar.Count == 0 ? "Uygun" : string.Join(" | ", uyarilar);
		satir.Irdeleme = string.Join(" ", notlar);
	}

	/// <summary>Satır fiyat farkı toplamı (fark × miktar).</summary>
	public static decimal Difference(IEnumerable<IadeAnalizSatiri> rows)
	{
		// A null sequence returns 0; rows without a last sale price are left out, and every other
		// row adds FiyatFarki times FaturaMiktar, e.g. 2.5 × 4 = 10.
		if (rows is null) return 0m;
		return rows
			.Where(s => s.SonSatisNetFiyat != 0)
			.Sum(s => (s.FiyatFarki) * s.FaturaMiktar);
	}
}
