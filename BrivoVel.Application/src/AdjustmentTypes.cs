using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// Düzeltmeye dâhil edilen hesap.
/// An account included in the adjustment.
/// </summary>
/// <param name="Id">Hesap Id</param>
/// <param name="Code">Hesap kodu</param>
/// <param name="Name">Hesap adı</param>
/// <param name="Main">Ana hesap</param>
/// <param name="Active">Aktif mi</param>
/// <param name="Type">Hesap türü</param>
/// <param name="NonMonetary">Parasal olmayan</param>
/// <param name="DifferenceCode">Fark hesabı kodu</param>
/// <param name="Description">Açıklama</param>
/// <param name="Debit">Hareketlerin borç toplamı</param>
/// <param name="Credit">Hareketlerin alacak toplamı</param>
/// <param name="LastCal">Son düzeltme tarihi</param>
public sealed record AdjustmentAccount(
	int Id,
	string Code,
	string Name,
	string Main,
	bool Active,
	int? Type,
	bool NonMonetary,
	string DifferenceCode,
	string Description = "",
	decimal Debit = 0,
	decimal Credit = 0,
	DateTime? LastCal = null)
{
	/// <summary>Pasif hesap kapalı sayılır.</summary>
	public bool Closed => !Active;

	/// <summary>Hesap grubu: kodun ilk üç karakteri, "153.01.001" için "153".</summary>
	public string Group => Code[..Math.Min(3, Code.Length)];

	/// <summary>Düzeltilmemiş bakiye (borç − alacak); düzeltme fişleri fark hesabına yazılır.</summary>
	public decimal Original => Debit - Credit;
}

/// <summary>
/// Yaratılacak fiş kalemi.
/// An entry line to be created.
/// </summary>
/// <param name="Account">İşleme konu olan hesap Id'si</param>
/// <param name="Opposite">Karşılık hesap Id'si</param>
/// <param name="Debit">Borç tutarı</param>
/// <param name="Credit">Alacak tutarı</param>
public sealed record AdjustmentLine(int Account, int Opposite, decimal Debit, decimal Credit);

/// <summary>
/// Enflasyon düzeltmesi fiş kalemlerini üreten yardımcılar.
/// </summary>
public static class AccountingAdjustments
{
	/// <summary>
	/// Düzeltme yöntemleri / Available adjustment methods.
	/// Gerçek (Esas) Yöntem = 0 Basit Ortalama = 1 Stok Devir Hızı = 2 Sermaye Düzeltmesi = 3
	/// </summary>
	public static readonly string[] Methods =
	[
		"Gerçek (Esas) Yöntem",
		"Basit Ortalama",
		"Stok Devir Hızı",
		"Sermaye Düzeltmesi",
	];

	/// <summary>
	/// Düzeltme dönemleri / Adjustment periods.
	/// Aylık = 0 3 Aylık = 1 Yıllık = 2
	/// </summary>
	public static readonly string[] Periods = ["Aylık", "3 Aylık", "Yıllık"];

	/// <summary>
	/// Hesap kodu bir kapanış hesabı grubuna mı ait — kod öneke eşitse ya da
	/// önekten sonra bir ayırıcı geliyorsa.
	/// </summary>
	public static bool ClosingAccount(string code)
	{
		string[] prefixes = ["522", "523", "524", "570", "580", "590", "591"];
		// "522.01" matches, but "5220" does not, because the character after the prefix must be a
		// separator.
		return prefixes.Any(prefix => code == prefix ||
			code.StartsWith(prefix, StringComparison.Ordinal) &&
			code.Length > prefix.Length && ".,- ()*_".Contains(code[prefix.Length]));
	}

	/// <summary>
	/// Hesap koduna göre varsayılan düzeltme yöntemi.
	/// </summary>
	public static int DefaultMethod(string code)
	{
		if (code.StartsWith("153", StringComparison.Ordinal))
		{
			return 1;
		}
		return code.StartsWith("500", StringComparison.Ordinal) ? 3 : 0;
	}

	/// <summary>
	/// Hesap türü girilmemiş hesap için kodundan tür: üç karakterlik ana hesap 0, diğerleri alt hesap 2.
	/// </summary>
	public static int DefaultType(string code) => code.Length <= 3 ? 0 : 2;

	/// <summary>
	/// Hesabın net bakiyesi (borç − alacak).
	/// </summary>
	public static decimal Net(AdjustmentAccount account) => account.Debit - account.Credit;

	/// <summary>
	/// Düzeltme farkının aktarılacağı hesap kodu.
	/// </summary>
	public static string DifferenceCode(string code)
	{
		// Codes shorter than three characters are used whole, so "153.01" becomes "153.99.698".
		return code.StartsWith("500", StringComparison.Ordinal)
			? "502.99.698"
			: code[..Math.Min(3, code.Length)] + ".99.698";
	}

	/// <summary>
	/// Düzeltme katsayısı / Adjustment coefficient.
	///
	/// * Basit Ortalama = 1 ve Stok Devir Hızı = 2 → güncel endeksin iki
	///   endeksin ortalamasına oranı.
	/// * Diğer yöntemler → güncel endeksin önceki endekse oranı.
	/// </summary>
	public static decimal Coefficient(int method, decimal current, decimal previous)
	{
		// The valid range matches the indices of Methods.
		if (method is < 0 or > 3)
		{
			throw new ArgumentException("Düzeltme yöntemi geçersiz.");
		}

		// Requiring both values to be positive keeps every divisor, including the mean, above
		// zero.
		if (current <= 0 || previous <= 0)
		{
			throw new ArgumentException("Yi-Üfe değeri bulunamadı veya geçersiz; oran tablosunu kontrol edin.");
		}

		// Methods 1 and 2 divide by the mean. With current 120 and previous 100, that gives
		// 120/110 ≈ 1.0909, where methods 0 and 3 give 1.2.
		return method switch
		{
			// Gerçek (Esas)
			0 => current / previous,
			// Basit Ortalama
			1 => current / ((current + previous) / 2),
			// Stok Devir Hızı
			2 => current / ((current + previous) / 2),
			// Sermaye Düzeltmesi
			_ => current / previous,
		};
	}

	/// <summary>
	/// Bir hesabın bakiyesini başka bir hesaba taşıyan karşılıklı satırlar;
	/// sıfır bakiyede satır üretilmez.
	/// </summary>
	public static AdjustmentLine[] Transfer(int source, int target, decimal balance)
	{
		// A positive balance credits source and debits target. Each non-zero balance yields two
		// mirrored lines, each carrying the other account as its opposite.
		return balance == 0
			? []
			: [
				new AdjustmentLine(source, target, balance < 0 ? -balance : 0, balance > 0 ? balance : 0),
				new AdjustmentLine(target, source, balance > 0 ? balance : 0, balance < 0 ? -balance : 0),
			];
	}

	/// <summary>
	/// Düzeltilmiş ve orijinal değer arasındaki farkı düzeltme hesabından
	/// fark hesabına aktaran satırlar; fark pozitif olmalıdır.
	/// </summary>
	public static AdjustmentLine[] Correction(int difference, int correction, decimal balance, decimal original, decimal adjusted)
	{
		decimal delta = adjusted - original;
		if (delta <= 0)
		{
			throw new ArgumentException("Bilanço Değerleri Uygun Değil!");
		}

		// The sign of balance sets the direction. For original 100 and adjusted 120, a positive
		// balance credits correction 20 and debits difference 20. A negative balance reverses both
		// sides.
		return Transfer(correction, difference, balance < 0 ? -delta : delta);
	}

	/// <summary>
	/// Aynı hesap, karşı hesap ve yön için satırları tek kaleme indirir.
	/// </summary>
	public static AdjustmentLine[] Merge(IEnumerable<AdjustmentLine> lines)
	{
		// Direction is part of the key, so debit and credit lines for the same account pair stay
		// separate instead of netting. A line with zero debit falls into the credit group.
		return lines
			.GroupBy(l => new { l.Account, l.Opposite, Debit = l.Debit > 0 })
			.Select(g => new AdjustmentLine(g.Key.Account, g.Key.Opposite, g.Sum(l => l.Debit), g.Sum(l => l.Credit)))
			.ToArray();
	}

	/// <summary>
	/// Başlangıç ve bitiş tarihlerinin geçerli bir aralık oluşturduğunu denetler.
	/// </summary>
	public static void Dates(DateTime start, DateTime end)
	{
		// Only the order check uses dates alone, so a start later than end on the same day still
		// passes.
		if (start < new DateTime(1753, 1, 1) || end.Year >= 9999 || start.Date > end.Date)
		{
			throw new ArgumentException("Başlangıç ve bitiş tarihlerini kontrol edin.");
		}
	}
}
