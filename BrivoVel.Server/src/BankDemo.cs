/*
 * Builds fixed sample payloads for the bank screens in the same anonymous-object shape as live
 * responses, each marked success with every right set to false. Movements builds two rows with the
 * local Demo helper and passes them through BankMovementRules.Populate. Cards returns a bank row
 * or an account row, and Vouchers and Voucher share one header built by Header.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

static class BankDemo {
    internal static object Movements(int accountId) {
        // Any id up to 1 is accepted, including 0; Populate receives true only for id 1.
        if (accountId > 1) throw new ArgumentException("Örnek hesap bulunamadı.");
        var rows = new List<Dictionary<string, object?>> {
            Demo(1, 90, 1000, null, "DEMO-001"), Demo(2, 2, 500, 10, "DEMO-002")
        };
        BankMovementRules.Populate(rows, accountId > 0);
        return new { success = true, data = rows, accountId, rights = new { add = false } };

        // Each row has Borc equal to the amount and Alacak 0. Komisyon is added only when it is
        // given, and the HareketModul and HareketBelgeId links only for type 90.
        static Dictionary<string, object?> Demo(int id, int type, decimal amount, decimal? commission, string no) {
            var row = new Dictionary<string, object?> {
                ["ID"] = id, ["BankaId"] = 1, ["Tarih"] = new DateTime(2026, 1, id), ["No"] = no, ["Turu"] = type,
                ["Borc"] = amount, ["Alacak"] = 0m, ["Tutar"] = amount
            };
            if (commission != null) row["Komisyon"] = commission.Value;
            row["DovizTuru"] = 1;
            row["DovizKuru"] = 1m;
            row["BKodu"] = "DEMO-001";
            row["BAdi"] = "Örnek Ticari Hesap";
            if (type == 90) {
                row["HareketModul"] = 7;
                row["HareketBelgeId"] = 1;
            }
            row["DovizTuruYazi"] = "TRY";
            row["Aciklama"] = "Örnek " + (type == 90 ? "devir" : "komisyonlu EFT");
            return row;
        }
    }

    /// <summary>
    /// Any kind other than "definitions" gets the account row. Its totals agree: 15000 - 2654.3211
    /// = 12345.6789, the balance shown in every balance field.
    /// </summary>
    internal static object Cards(string kind) => new { success = true, data = kind == "definitions" ? new Dictionary<string, object?>[] {
        new() { ["ID"]=1, ["Kodu"]="DEMO", ["Adi"]="Örnek Banka", ["Aktif"]=true, ["WebSite"]="", ["EntegrasyonId"]="" }
    } : new Dictionary<string, object?>[] {
        new() { ["ID"] = 1, ["HesapKodu"] = "DEMO-001", ["HesapAdi"] = "Örnek Ticari Hesap", ["AnaBanka"] = "Örnek Banka", ["DovizturuSozel"] = "TRY",
            ["HesapTuru"] = 0, ["TurAdi"] = "Ticari Hesap", ["Aktif"] = true, ["Bakiye"] = 12345.6789m, ["DovizliBakiye"] = 12345.6789m,
            ["GuncelKur"] = 1m, ["GuncelTryBakiye"] = 12345.6789m, ["YerelBorcToplami"] = 15000m, ["YerelAlacakToplami"] = 2654.3211m,
            ["DovizliBorcToplami"] = 15000m, ["DovizliAlacakToplami"] = 2654.3211m, ["CanliBakiye"] = 12345.6789m,
            ["BakiyeKontrol"] = "Sorunsuz. Canlı ve Ticari Bakiye Eşit", ["CekBakiyesi"] = 0m, ["SenetBakiyesi"] = 0m,
            ["Teminatlar"] = 0m, ["KrediLimiti"] = 0m, ["TeminatTutari"] = 0m
        }}, rights = new { add = false, edit = false, delete = false }, types = BankRules.AccountTypes };

    internal static object Vouchers() => new { success = true, data = new[] { Header() }, modes = BankVoucherRules.Modes,
        rights = new { add = false, edit = false, delete = false } };

    /// <summary>
    /// Shared by Vouchers and Voucher, so the list and the detail show the same header.
    /// </summary>
    static Dictionary<string, object?> Header() => new() { ["ID"] = 1, ["No"] = "DEMO-001", ["Turu"] = 90, ["TurAdi"] = BankRules.TypeName(90),
        ["Tarih"] = new DateTime(2026, 1, 1), ["Tutar"] = 12345.6789m, ["Durumu"] = 0, ["DurumuYazi"] = "Geçerli",
        ["Aciklama"] = "Örnek veri · Gerçek ERP kaydı değildir" };

    internal static object Voucher(int id) {
        // Only id 1 exists; any other id throws.
        if (id != 1) throw new ArgumentException("Örnek fiş bulunamadı.");
        // The single row's Borc equals the header Tutar, so the sample voucher balances.
        return new { success = true, voucher = Header(), typeName = BankRules.TypeName(90), rows = new[] { new Dictionary<string, object?> {
            ["ID"]=1, ["HesapKodu"]="DEMO-001", ["HesapAdi"]="Örnek Ticari Hesap", ["Borc"]=12345.6789m, ["Alacak"]=0m,
            ["DovizKuru"]=1m, ["DovizTuru"]=1 } } };
    }
}
