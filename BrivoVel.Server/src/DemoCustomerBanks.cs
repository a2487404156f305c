/*
 * Keeps demo customer bank accounts in a process-wide dictionary keyed by account Id, and every
 * read and write takes one lock. Open hands out copies, so callers edit a copy and only Save
 * writes it back. Save and Delete require the caller's scope to equal Scope. They also require the
 * version the caller last read, as Preview reports it, to match the stored row, so stale edits
 * fail with 409. Bank names come from the fixed Banks catalogue.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;

internal static class DemoCustomerBanks {
    internal const string Scope = "demo:customer-banks";
    private static readonly object Gate = new();
    /// <summary>
    /// Last issued Id. Save pre-increments it, so the first new account gets 2, after the seeded Id
    /// 1.
    /// </summary>
    private static int next = 1;
    private static readonly Dictionary<int, Dictionary<string, object>> Rows = new()
    {[1] = new() { ["Id"] = 1, ["CariId"] = 1, ["SirketKodu"] = "demo", ["BankaId"] = 1, ["BankaAdi"] = "Örnek Banka", ["BankaSube"] = "Merkez", ["BankaHesapNo"] = "000123", ["BankaIban"] = "DEMO-IBAN", ["SwiftCode"] = "DEMO", ["DovizTuru"] = "TRY" }};
    internal static Dictionary<string, object>[] Banks() => [
        new() { ["id"] = 1, ["SirketKodu"] = "demo", ["BolumKodu"] = "01", ["Kodu"] = "001", ["Adi"] = "Örnek Banka", ["Aktif"] = true },
        new() { ["id"] = 2, ["SirketKodu"] = "demo", ["Kodu"] = "002", ["Adi"] = "Örnek Pasif Banka", ["Aktif"] = false }];
    internal static Dictionary<string, object> Open(int customer, int id) {
        lock (Gate) {
            // A row that belongs to another customer is reported as not found, the same as a
            // missing Id.
            if (!Rows.TryGetValue(id, out var row) || Convert.ToInt32(row["CariId"]) != customer)
                throw new CardRuleException("Banka hesabı bulunamadı.", 404);
            return new(row);
        }
    }
    internal static object[] List(int customer) {
        lock (Gate) {
            return Rows.Values.Where(r => Convert.ToInt32(r["CariId"]) == customer).Select(r => {
                // Projects only the keys listed in CustomerBankRules.Fields, and absent keys
                // become null. It then adds BankaAdi and a lowercase id.
                var row = CustomerBankRules.Fields.ToDictionary(f => f.Key, f => r.GetValueOrDefault(f.Key));
                row["BankaAdi"] = r.GetValueOrDefault("BankaAdi");
                row["id"] = r["Id"];
                return row;
            }).ToArray();
        }
    }
    internal static int Save(CustomerBankSave input) {
        lock (Gate) {
            Check(input.Scope);
            CustomerBankRules.Validate(input.Values);
            if (input.Id < 0) throw new CardRuleException("Banka hesap kimliği geçersiz.", 400);
            // A new account (Id 0) is compared against the version of an empty dictionary, so the
            // client must send that value.
            var old = input.Id == 0 ? [] : Open(input.CustomerId, input.Id);
            if (CardRecordValues.Version(old) != input.Version) throw new CardRuleException("Banka hesabı değişti. Yeniden açın.", 409);
            var row = input.Id == 0 ? CustomerBankRules.Defaults().ToDictionary(p => p.Key, p => (object?)p.Value) : new Dictionary<string, object?>(old);
            foreach (var item in CustomerBankRules.Write(input.Values)) row[item.Key] = item.Value;
            CustomerBankRules.Required(row);
            // The name is refreshed only for new rows or when BankaId was sent; otherwise the
            // stored name stays. Example: BankaId 2 gives "Örnek Pasif Banka", and BankaId 3 fails
            // with 409.
            if (input.Id == 0 || input.Values.ContainsKey("BankaId")) {
                var bank = Convert.ToInt32(row["BankaId"]);
                if (bank > 0) row["BankaAdi"] = Banks().SingleOrDefault(b => Convert.ToInt32(b["id"]) == bank)?.GetValueOrDefault("Adi") ?? throw new CardRuleException("Banka bulunamadı.", 409);
                else if (input.Id == 0) row["BankaAdi"] = "";
            }
            // A nonzero Id has already passed Open and is kept; Id 0 draws the next counter value.
            var id = input.Id != 0 ? input.Id : ++next;
            row["Id"] = id; row["CariId"] = input.CustomerId; row["SirketKodu"] = "demo";
            Rows[id] = row;
            return id;
        }
    }
    private static void Check(string scope) { if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409); }
    internal static object Preview(int customer, int id) => new { id, Scope, version = CardRecordValues.Version(Open(customer, id)) };
    internal static void Delete(CustomerBankDelete input) {
        lock (Gate) {
            Check(input.Scope);
            var row = Open(input.CustomerId, input.Id);
            if (CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Banka hesabı değişti.", 409);
            Rows.Remove(input.Id);
        }
    }
}
