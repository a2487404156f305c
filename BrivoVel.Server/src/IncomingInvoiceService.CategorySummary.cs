/*
 * Builds a per-category summary for one customer: yearly sales, returns and received-service
 * amounts, next to the net amounts of the passed analysis rows. CategorySummary reads detail lines
 * of the company's status-0 documents and buckets their net amounts by material category. It then
 * adds each analysis row to the category found through the materials map, fills names from a
 * second query and ratios through CategoryRatios, and appends a total row. The records carry
 * request and input shapes for incoming invoices.
 */
using System.Data;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class IncomingInvoiceService
{
 public async Task<IncomingReturnAnalysisRules.KategoriOzetSatiri[]> CategorySummary(CustomerAccess access, SqlConnection c, SqlTransaction t, CancellationToken ct, int customer, IncomingReturnAnalysisRules.IadeAnalizSatiri[] rows, Dictionary<int, Dictionary<string, object>> materials)
 {
  // When the active company has no year, the current calendar year is used; the window runs from
  // January 1 up to, but excluding, the next January 1.
  var y = _context.AktifSirket.Year ?? DateTime.Today.Year;
  var start = new DateTime(y, 1, 1);
  var lines = await SqlRowReader.Read(c, t, "SELECT m.Kategorikodu,m.BolumKodu,m.YetkiKodu,d.Turu,d.Net FROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.CariHesapId=@customer AND b.Durumu=0 AND d.Tarih>=@start AND d.Tarih<@until AND d.Turu IN(3,4,7,8,9,17,18)", _options.CommandTimeoutSeconds, ct, ("@company", _context.SirketNo), ("@customer", customer), ("@start", start), ("@until", start.AddYears(1)));
  var groups = new Dictionary<string, IncomingReturnAnalysisRules.KategoriOzetSatiri>(StringComparer.OrdinalIgnoreCase);
  IncomingReturnAnalysisRules.KategoriOzetSatiri Group(string kod)
  {
   // Blank or whitespace codes share the "#BOS" bucket, later named "Kategorisiz"; the dictionary
   // ignores case, so codes differing only in case merge into one group.
   if (string.IsNullOrWhiteSpace(kod)) kod = "#BOS";
   if (!groups.TryGetValue(kod, out var g)) groups[kod] = g = new IncomingReturnAnalysisRules.KategoriOzetSatiri { KategoriKodu = kod };
   return g;
  }
  // Lines rejected by Allowed for this access are skipped. Type 3 adds to returns, 4 to received
  // services, and each other queried type (7, 8, 9, 17, 18) to sales.
  foreach (var r in lines.Where(r => Allowed(access, r)))
  {
    var g = Group(Text(r, "Kategorikodu"));
    var tur = (int)Amount(r, "Turu");
    if (tur == 3) g.IadeTutari += Amount(r, "Net");
    else if (tur == 4) g.AlinanHizmetTutari += Amount(r, "Net");
    else g.SatisTutari += Amount(r, "Net");
  }
  foreach (var r in rows)
  {
   // Rows whose material id is absent from materials go to "#ESLESMEYEN"; each row's
   // FaturaNetTutar accumulates in BuBelgeIade, not in the yearly totals.
   var kategori = materials.TryGetValue(r.MalzemeId, out var m) ? Text(m, "Kategorikodu") : "#ESLESMEYEN";
   Group(kategori).BuBelgeIade += r.FaturaNetTutar;
  }
  var categories = await SqlRowReader.Read(c, t, "SELECT Kategorikodu,Adi FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company", _options.CommandTimeoutSeconds, ct, ("@company", _context.SirketNo));
  // If several name rows share a code ignoring case, the first row's Adi wins; groups with no name
  // row show their own code.
  var names = categories.GroupBy(r => Text(r, "Kategorikodu"), StringComparer.OrdinalIgnoreCase)
   .ToDictionary(g => g.Key, g => Text(g.First(), "Adi"), StringComparer.OrdinalIgnoreCase);
  foreach (var g in groups.Values)
  {
      g.KategoriAdi = g.KategoriKodu == "#ESLESMEYEN" ? "Eşleşmeyen" : g.KategoriKodu == "#BOS" ? "Kategorisiz" : names.GetValueOrDefault(g.KategoriKodu, g.KategoriKodu);
      IncomingReturnAnalysisRules.CategoryRatios(g);
  }
  // Ordering by a bool puts false first, so the unmatched group sorts last and the rest sort by
  // name.
  var ordered = groups.Values.OrderBy(r => r.KategoriKodu == "#ESLESMEYEN").ThenBy(r => r.KategoriAdi).ToList();
  // The TOPLAM row sums the four amounts over every group and is added only when a group exists,
  // so no data gives an empty array.
  if (ordered.Count > 0)
  {
    var total = new IncomingReturnAnalysisRules.KategoriOzetSatiri{KategoriAdi="TOPLAM",ToplamSatir=true,SatisTutari=ordered.Sum(r=>r.SatisTutari),IadeTutari=ordered.Sum(r=>r.IadeTutari),BuBelgeIade=ordered.Sum(r=>r.BuBelgeIade),AlinanHizmetTutari=ordered.Sum(r=>r.AlinanHizmetTutari)};
    IncomingReturnAnalysisRules.CategoryRatios(total); ordered.Add(total);
  }
  return ordered.ToArray();
 }
}

internal sealed record IncomingInvoiceRequest(int Page = 1, int PageSize = 50, string? Sort = "IssueDate", bool Descending = true,
    string? Search = null, string? Filters = null, DateOnly? From = null, DateOnly? To = null, string? Status = "all");

internal sealed record IncomingStateInput(int Id, string Version, string Action, string? Text = null, int UserId = 0);
internal sealed record IncomingMetadataInput(IncomingBatchItem[] Items);
