/*
 * Keeps an in-memory set of 75 demo customer cards, each a string-keyed field dictionary under its
 * integer id, and serves reads, listing rows, deletes, saves and fixed account totals over them.
 * Every read and write goes through one lock, and Read hands out copies, so callers change a card
 * only by writing a whole dictionary back under that lock. Save and Delete compare a fingerprint
 * of the stored card with the caller's version before changing anything, and contact saves push
 * default-contact fields into a card through ApplyContact.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class DemoCustomerCards
{
    private static readonly object Gate = new();
    /// <summary>
    /// Seeds ids 1 to 75; for example, id 6 gets code DEMO006, type "0", "Aktif" "false" (6 is not
    /// a multiple of 5, so this holds only for multiples of 5; id 6 is active), usage "Müşteri" and
    /// the Antalya location.
    /// </summary>
    private static readonly Dictionary<int,Dictionary<string,string>> Cards = Enumerable.Range(1,75).ToDictionary(i=>i,i=>new Dictionary<string,string>{
        ["Kodu"]=$"DEMO{i:000}",["Adi"]=$"Örnek cari {i}",["Turu"]=(i%3).ToString(),["Aktif"]=i%5==0?"false":"true",
        ["Ulke"]="TR",["BolumKodu"]="01",
        ["KullanimAdi"]=i%3==0?"Müşteri":i%3==1?"Tedarikçi":"Tanımsız",["SektorAdi"]=i%2==0?"Toptan Ticaret":"Tanımsız",
        ["Il"]=i%2==0?"Antalya":"İstanbul",["Ilce"]=i%2==0?"Muratpaşa":"Kadıköy"});

    internal static CustomerAccountTotals AccountTotals(int id, int year)
    {
        // Fixed buckets come back only for an existing seed id and year 2025; any other id or year
        // passes an empty array to the same builder.
        var rows=id>0&&id<=75&&year==2025?new[]
        {
            new CustomerAccountBucket(1,28,"Toptan Satış Faturası",3,18450.25m,0),
            new CustomerAccountBucket(2,1,"Nakit Tahsilat",2,0,12500),
            new CustomerAccountBucket(3,28,"Toptan Satış Faturası",5,32680.80m,0),
            new CustomerAccountBucket(3,71,"Gelen Havale",1,0,21000),
            new CustomerAccountBucket(5,21,"Alım Faturası",2,0,14250.50m),
            new CustomerAccountBucket(5,10,"Nakit Cari Hesap Ödemesi",1,8500,0),
            new CustomerAccountBucket(6,28,"Toptan Satış Faturası",4,24750,0),
            new CustomerAccountBucket(7,1,"Nakit Tahsilat",3,0,18750),
            new CustomerAccountBucket(8,23,"Toptan Satış İade Faturası",1,0,4200),
            new CustomerAccountBucket(9,28,"Toptan Satış Faturası",2,12600.75m,0),
            new CustomerAccountBucket(10,71,"Gelen Havale",2,0,34500),
            new CustomerAccountBucket(12,28,"Toptan Satış Faturası",1,8750,0)
        }:[];
        return CustomerAccountTotalsRules.Build(year,2025,rows,true);
    }

    internal static void ApplyContact(int id,IReadOnlyDictionary<string,string> person)
    {
        lock(Gate)
        {
            var current=Read(id);
            // Read returns a copy, so the parent changes reach the store only through the
            // write-back on the next line; a missing id fails with 404 before anything changes.
            foreach(var change in CustomerContactRules.ParentChanges(current,person))current[change.Key]=change.Value;
            Cards[id]=current;
        }
    }
    internal static Dictionary<string,string> Read(int id)
    {
        // The lock is re-entrant, so callers already holding Gate can call Read; a missing id
        // raises a 404 rule error rather than returning null.
        lock(Gate)return Cards.TryGetValue(id,out var v)?new Dictionary<string,string>(v):throw new CardRuleException("Cari bulunamadı.",404);
    }
    internal static void Delete(DeleteCustomerCard input)
    {
        lock(Gate)
        {
            var current=Read(input.Id);
            // A stale version is rejected with 409 before the active check, so a concurrent edit
            // is reported first.
            if(CustomerCardRules.Fingerprint(current)!=input.Version)throw new CardRuleException("Cari değişti.",409);
            // Only a card whose "Aktif" is exactly "false" can be removed; a missing value counts
            // as active.
            if(current.GetValueOrDefault("Aktif")!="false")throw new CardRuleException("Aktif cari silinemez.",409);
            Cards.Remove(input.Id);
        }
    }
    internal static CustomerRow[] Rows()
    {
        // "Turu" is parsed as a short, with a missing value read as "0"; Active is true only for
        // the exact string "true"; each extra column maps its Field to the card's SourceField
        // value, or null when absent.
        lock(Gate)return Cards.Select(p=>new CustomerRow(p.Value["Kodu"]??"",p.Value["Adi"]??""){Id=p.Key,Type=short.Parse(p.Value.GetValueOrDefault("Turu")??"0"),
            Active=p.Value.GetValueOrDefault("Aktif")=="true",Usage=p.Value.GetValueOrDefault("KullanimAdi")??"",
            Sector=p.Value.GetValueOrDefault("SektorAdi")??"",City=p.Value.GetValueOrDefault("Il")??"",
            District=p.Value.GetValueOrDefault("Ilce")??"",Extra=CustomerExtraColumns.All.ToDictionary(c=>c.Field,c=>(object?)p.Value.GetValueOrDefault(c.SourceField))}).ToArray();
    }
    internal static CardSaveResult Save(SaveCustomerCard input)
    {
        lock(Gate)
        {
            // Location normalising runs before any validation, so the checks and the stored card
            // see the normalised values.
            input=input with{Values=CustomerLocationRules.Normalize(input.Values)};
            CustomerCardRules.ValidateMode(input.Mode,input.Id);
            CustomerCardRules.ValidateChanges(input.Values);
            // Only ids above zero load a stored card (404 if missing) and get the version check;
            // otherwise changes are laid over CustomerCardRules defaults.
            var existing=input.Id>0?Read(input.Id):CustomerCardRules.Defaults();
            if(input.Id>0&&CustomerCardRules.Fingerprint(existing)!=input.Version)throw new CardRuleException("Cari başka bir işlemde değişti. Yeniden açın.",409);
            var values=input.Mode=="copy"?CustomerCardRules.Copy(existing):new Dictionary<string,string>(existing);
            foreach(var change in input.Values)values[change.Key]=change.Value;
            // In edit mode the changed keys are passed along with the merged card; other modes
            // pass null.
            CustomerCardRules.ValidateValues(values,["Kodu","Adi","Ulke","BolumKodu"],input.Mode=="edit"?input.Values.Keys:null);
            CustomerCardRules.ValidateTypeTransition(input.Mode,existing,values);
            // Codes compare case-insensitively against every card; only an edit skips its own id,
            // so a copy must get a new code.
            if(Cards.Any(p=>(input.Mode!="edit"||p.Key!=input.Id)&&string.Equals(p.Value["Kodu"],values["Kodu"],StringComparison.OrdinalIgnoreCase)))
                throw new CardRuleException("Cari kodu zaten kullanılıyor.",409);
            var warnings=new List<string>();
            if(string.IsNullOrWhiteSpace(values.GetValueOrDefault("VergiNo"))&&string.IsNullOrWhiteSpace(values.GetValueOrDefault("TckNo")))
                warnings.Add("missing-tax-id");
            if(input.Mode!="edit"){
                if(Cards.Values.Any(v=>v.GetValueOrDefault("Adi")==values.GetValueOrDefault("Adi")))warnings.Add("duplicate-name");
                // Duplicate tax ids are looked for only when one is present: a match needs both
                // VergiNo and TckNo to be equal, with missing values read as empty.
                if(!warnings.Contains("missing-tax-id")&&Cards.Values.Any(v=>(v.GetValueOrDefault("VergiNo")??"")==(values.GetValueOrDefault("VergiNo")??"")&&(v.GetValueOrDefault("TckNo")??"")==(values.GetValueOrDefault("TckNo")??"")))warnings.Add("duplicate-tax-id");
            }
            CustomerCardRules.Confirm(warnings,input.Acknowledgements);
            // In edit mode scenario mapping sees only the submitted changes, otherwise the full
            // merged card.
            var scenarioSource=input.Mode=="edit"?new Dictionary<string,string>(input.Values):new Dictionary<string,string>(values);
            CustomerElectronicRules.MapScenarios(scenarioSource,values);
            // Of what the mapping leaves in the source dictionary, only the two scenario text keys
            // are copied into the stored card.
            foreach(var derived in scenarioSource.Where(p=>p.Key is "EfaturaSenaryoText" or "EIrsaliyeSenaryoText"))values[derived.Key]=derived.Value;
            // New cards get the highest id plus one, for example 76 after the seed, so deleting
            // the highest card frees its id for reuse.
            var id=input.Mode=="edit"?input.Id:Cards.Keys.Max()+1;Cards[id]=values;return new(id,values["Kodu"]);
        }
    }
}
