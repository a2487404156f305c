/*
 * Turns packing list lines into count rows, one per material code, that set the counted amounts
 * beside the stock. Validate checks the filter first. Calculate keeps lines of the selected
 * packages, picks materials that are packed or that match the category and code range, and groups
 * them by code. It then sums the quantities per package and the stock per code. Correct then
 * recomputes a row's result from a correction text.
 */
namespace BrivoVel.Application;

public static class PackingCounts
{
 /// <summary>
 /// Adds the correction to the count and compares with stock: count 10, stock 12, correction "3"
 /// gives (13, 1).
 /// </summary>
 public static (decimal value, decimal difference) Correct(decimal count, decimal stock, string correction) { decimal value=count+ErpDecimalText.Required(correction); return(value,value-stock); }
 public static List<Dictionary<string,object?>> Calculate(IEnumerable<PackingCountMaterial> materials,IEnumerable<PackingCountDetail> details,IReadOnlyDictionary<int,decimal> stock,PackingCountFilter filter)
 {
  var selected=filter.Packages.ToHashSet(); var packageLines=details.Where(d=>selected.Contains(d.PackageId)).ToArray(); var packaged=packageLines.Select(d=>d.MaterialId).ToHashSet();
  // The category branch works only with a category set; code bounds are inclusive, use current
  // culture, and an empty bound leaves that side open.
  var candidates=materials.Where(m=>packaged.Contains(m.Id)||(!string.IsNullOrEmpty(filter.Category)&&m.Category==filter.Category&&(string.IsNullOrEmpty(filter.CodeFrom)||string.Compare(m.Code,filter.CodeFrom,StringComparison.CurrentCulture)>=0)&&(string.IsNullOrEmpty(filter.CodeTo)||string.Compare(m.Code,filter.CodeTo,StringComparison.CurrentCulture)<=0))).ToArray();
  var byId=candidates.ToDictionary(m=>m.Id);
  // Lines whose material is missing from the material list are dropped; a multiplier of zero or
  // below counts as 1, so quantity 4 with multiplier 2.5 adds 10.
  var grouped=packageLines.Where(l=>byId.ContainsKey(l.MaterialId)).GroupBy(l=>(l.PackageId,Key:MaterialKey(byId[l.MaterialId])),new PackageKeyComparer()).ToDictionary(g=>g.Key,g=>g.Sum(l=>l.Quantity*(l.Multiplier>0?l.Multiplier:1m)),new PackageKeyComparer());
  var rows=new List<Dictionary<string,object?>>();
  foreach(var group in candidates.GroupBy(MaterialKey,StringComparer.OrdinalIgnoreCase).OrderBy(g=>g.Key)){
   // The shown material is a packed one if any, else the lowest Id.
   var material=group.OrderByDescending(m=>packaged.Contains(m.Id)).ThenBy(m=>m.Id).First();
   // A missing package total or stock entry counts as 0.
   var count=selected.Sum(id=>grouped.GetValueOrDefault((id,group.Key))); var current=group.Sum(m=>stock.GetValueOrDefault(m.Id));
   var row=new Dictionary<string,object?>{["id"]=material.Id,["MalzemeId"]=material.Id,["MalzemeKodu"]=material.Code,["MalzemeAdi"]=material.Name,["SayimMiktari"]=count,["Stok"]=current,["Fark"]=count-current,["Duzeltme"]=0m,["Sonuc"]=count,["Birim"]=material.Unit,["BirimSira"]=1};
   foreach(var id in selected)row["Paket_"+id]=grouped.GetValueOrDefault((id,group.Key));
   rows.Add(row);
  }
  return rows;
 }

 /// <summary>
 /// Needs 1 to 1000 positive package ids, a positive warehouse and a date not before the minimum
 /// given here.
 /// </summary>
 public static void Validate(PackingCountFilter f){ if(f.Packages is null||f.Packages.Length==0||f.Packages.Length>1000||f.Packages.Any(id=>id<=0)||f.WarehouseId<=0||f.Date<new DateTime(1753,1,1))throw new CardRuleException("Paket listelerini, ambarı ve geçerli tarihi seçin.",400); }
 /// <summary>
 /// Blank codes key by Id, so codeless materials never merge.
 /// </summary>
 internal static string MaterialKey(PackingCountMaterial m)=>string.IsNullOrWhiteSpace(m.Code)?"#"+m.Id: m.Code.Trim();
 sealed class PackageKeyComparer:IEqualityComparer<(int Package,string Key)>
 { public bool Equals((int Package,string Key) a,(int Package,string Key) b)=>a.Package==b.Package&&StringComparer.OrdinalIgnoreCase.Equals(a.Key,b.Key);public int GetHashCode((int Package,string Key)a)=>HashCode.Combine(a.Package,StringComparer.OrdinalIgnoreCase.GetHashCode(a.Key));}
}
