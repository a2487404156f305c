/*
 * Holds demo customer branches in a static dictionary keyed by CariSubeId, each tied to a customer
 * through CariId, and serialises all access on one lock. Open, List and InvoiceBranches return
 * copies or projections. Save and Delete check the scope and the version the caller last read
 * before they change anything. Delete runs Preview after its own checks, so Preview's rejection of
 * branch 2 blocks that removal. The lock is re-entrant, which lets Save and Delete call Open and
 * Preview while they hold it.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;

internal static class DemoCustomerBranches {
    internal const string Scope = "demo:customer-branches";
    private static readonly object Gate = new();
    /// <summary>
    /// The seeds use Ids 1 and 2, so the first branch that Save creates gets 3.
    /// </summary>
    private static int next = 2;
    private static readonly Dictionary<int, Dictionary<string, object>> Rows = new()
    { [1]=Seed(1,"Merkez Sevk Adresi"),[2]=Seed(2,"Belgeye Bağlı Şube") };
    /// <summary>
    /// Static field initializers run before this constructor body, so Rows already holds both seeds
    /// when their names, codes and address are filled in here.
    /// </summary>
    static DemoCustomerBranches() { Rows[1]["Adi"]="Merkez Sevk Adresi"; Rows[1]["Kodu"]="01"; Rows[1]["Adres"]="Örnek sevk adresi"; Rows[1]["Il"]="İstanbul"; Rows[2]["Adi"]="Belgeye Bağlı Şube"; Rows[2]["Kodu"]="02"; }
    /// <summary>
    /// Merges the rule defaults with the identity keys. If the defaults already contained any of
    /// these keys, the second ToDictionary would throw on the duplicate.
    /// </summary>
    private static Dictionary<string, object> Seed(int id, string name) => CustomerBranchRules.Defaults().ToDictionary(p => p.Key, p => (object)p.Value)
        .Concat(new Dictionary<string, object> { ["CariSubeId"] = id, ["CariId"] = 1, ["SirketKodu"] = "demo", ["Aktif"] = true })
        .ToDictionary(p => p.Key, p => p.Value);
    internal static Dictionary<string, object> Open(int customer, int id) {
        lock (Gate) {
            if (!Rows.TryGetValue(id, out var row) || Convert.ToInt32(row["CariId"]) != customer)
                throw new CardRuleException("Şube bu cari hesapta bulunamadı.", 404);
            return new(row);
        }
    }
    internal static object[] InvoiceBranches(int customer) {
        // Aktif is false only when it is stored as the boolean false; a missing or non-boolean
        // value reports true.
        lock (Gate) return Rows.Values.Where(r => Convert.ToInt32(r["CariId"]) == customer).Select(r => new { id=Convert.ToInt32(r["CariSubeId"]), Kodu=Convert.ToString(r.GetValueOrDefault("Kodu")), Adi=Convert.ToString(r.GetValueOrDefault("Adi")), Adres=Convert.ToString(r.GetValueOrDefault("Adres")), Aktif=!(r.GetValueOrDefault("Aktif") is bool b && !b) }).Cast<object>().ToArray();
    }
    internal static object[] List(int customer) {
        lock (Gate) {
            return Rows.Values.Where(r => Convert.ToInt32(r["CariId"]) == customer).Select(r => {
                var row = CustomerBranchRules.ListFields.ToDictionary(f => f.Key, f => r.GetValueOrDefault(f.Key));
                row["id"] = r["CariSubeId"]; return row;
            }).ToArray();
        }
    }
    internal static int Save(CustomerBranchSave input) {
        lock (Gate) {
            if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
            DemoCustomerCards.Read(input.CustomerId);
            CustomerBranchRules.ValidateChanges(input.Values);
            // A new branch (Id 0) is compared against the version of an empty dictionary, so the
            // client must send that value.
            var original = input.Id == 0 ? [] : Open(input.CustomerId, input.Id);
            if (CustomerBranchRules.Version(original) != input.Version) throw new CardRuleException("Şube değişti. Yeniden açın.", 409);
            var row = input.Id == 0 ? CustomerBranchRules.WriteValues(CustomerBranchRules.Defaults()) : new Dictionary<string, object?>(original);
            foreach (var item in CustomerBranchRules.WriteValues(input.Values)) row[item.Key] = item.Value;
            var name = Convert.ToString(row.GetValueOrDefault("Adi"));
            if (string.IsNullOrWhiteSpace(name)) throw new CardRuleException("Şube adı zorunlu alandır.", 400);
            // Names are unique per customer, ignoring case. Saving "merkez sevk adresi" for
            // customer 1 under any Id other than 1 fails with 409. A new branch has Id 0, which
            // matches no key, so every row of that customer is checked.
            if (Rows.Any(p => p.Key != input.Id && Convert.ToInt32(p.Value["CariId"]) == input.CustomerId && string.Equals(Convert.ToString(p.Value["Adi"]), name, StringComparison.OrdinalIgnoreCase)))
                throw new CardRuleException("Bu şube adı aynı cari hesapta kullanılıyor.", 409);
            // The display label is recomputed only for new branches or when that scenario key was
            // sent. Single throws if the stored value matches no option, or matches more than one.
            foreach (var key in new[]{"EfaturaSenaryo","EIrsaliyeSenaryo"}) if (input.Id == 0 || input.Values.ContainsKey(key))
                row[key + "Text"] = CustomerBranchRules.Fields.Single(f=>f.Key==key).Options.Single(o => o.Value == Convert.ToString(row[key])).Label;
            var id = input.Id != 0 ? input.Id : ++next;
            row["CariSubeId"] = id; row["CariId"] = input.CustomerId; row["SirketKodu"] = "demo";
            Rows[id] = row; return id;
        }
    }
    /// <summary>
    /// Branch 2 stands for a branch with linked documents and always gets 409, so it can never pass
    /// the delete check.
    /// </summary>
    internal static object Preview(int customer, int id) { lock (Gate) { var row=Open(customer,id); if(id==2) throw new CardRuleException("Şube bağlı belge içerdiğinden silinemez.",409); return new{id,version=CustomerBranchRules.Version(row),scope=Scope}; } }
    internal static void Delete(CustomerBranchDelete input) {
        lock (Gate) {
            if(input.Scope!=Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);
            var row=Open(input.CustomerId,input.Id);
            if(CustomerBranchRules.Version(row)!=input.Version) throw new CardRuleException("Şube değişti. Silme kontrolünü yenileyin.",409);
            // Preview repeats the lookup and the branch 2 rule before the row is removed.
            Preview(input.CustomerId,input.Id); Rows.Remove(input.Id);
        }
    }
}
