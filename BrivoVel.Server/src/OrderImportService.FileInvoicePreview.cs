/*
 * Supports a file-based invoice import in three steps. It gathers form context: visible
 * departments, warehouses, add/update/remove permissions and project-code rules. It then validates
 * a submitted command and builds a preview plan inside a serializable transaction that is always
 * rolled back. The preview is returned with a data-protected ticket that binds scope, mode, an
 * input hash and the plan stamp, and expires after 30 minutes. FileInvoiceMatch looks up a company
 * row by code, using a column chosen from the mapping option.
 */
using System.Data;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class OrderImportService
{
 internal async Task<object> FileInvoiceContext(string mode, CancellationToken ct)
 {
  var user = await Demand(mode, "Oku", ct);
  var access = await identities.CustomersAsync(user, menu.SirketNo, ct, OrderImportRules.Program(mode));
  await using var conn = menu.SirketBaglantisiOlustur();
  await conn.OpenAsync(ct);
  await using var sc = menu.SistemBaglantisiOlustur();
  await sc.OpenAsync(ct);
  var rows = await Read(sc, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket.Id));
  var c = rows.Single();
  var required = c.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true;
  // Builds the project types only when project codes are required, and drops zero entries. Both
  // flags true gives [3], both false gives [6], and not required gives an empty array.
  var types = required ? new[] { c.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is true ? 3 : 0, c.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun") is true ? 0 : 6 }.Where(t => t > 0).ToArray() : [];
  var departments = await Read(sc, null, "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", menu.SirketNo));
  // Unrestricted users see every department; others see only departments whose code is in their
  // access list.
  var visible = departments.Where(r => access.Unrestricted || access.Departments.Contains(Text(r, "id"))).ToArray();
  var warehouses = await Read(conn, null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", menu.SirketNo));
  var add = await identities.CustomerPermission(user, "Ekle", ct, OrderImportRules.Program(mode));
  var update = await identities.CustomerPermission(user, "Duzenle", ct, OrderImportRules.Program(mode));
  // The remove permission is queried only in LantekMode; in any other mode it is false without a
  // lookup.
  var remove = mode == LantekMode && await identities.CustomerPermission(user, "Cikar", ct, OrderImportRules.Program(mode));
  return new
  {
   scope = Scope,
   date = Today,
   departments = visible,
   warehouses,
   add,
   update,
   remove,
   projectRequired = required,
   projectTypes = types,
   admin = user.Admin
  };
 }
 /// <summary>
 /// Version and Scope are left out of the hash, so only the content fields tie a ticket to its
 /// input.
 /// </summary>
 private static string FileInvoiceInputHash(FileInvoiceCommand input) => Hash(new { input.Options, input.Text, input.Files, input.RowOrder, input.Edits, input.Selections });
 private void CheckFileInvoice(string mode, FileInvoiceCommand input)
 {
  // An unknown mode, a missing command or options, or a scope mismatch is treated as an access
  // failure rather than invalid input.
  if ((mode != "vp" && mode != "pansis") || input is null || input.Options is null || input.Scope != Scope) throw new ErpAccessDeniedException();
  // Mapping must be 0–6 and Type must be 3, 6 or 8, with 6 not allowed in "vp". There may be at
  // most 100 files, each with a name up to 260 characters and a known kind.
  var o = input.Options; var bad = input.Text is null || input.Version is null || o.Department is null || o.Department.Length > 100 || o.Mapping is < 0 or > 6 || o.Type is not (3 or 6 or 8) || (mode == "vp" && o.Type == 6) || input.Files?.Length > 100 || input.Files?.Any(f => f is null || f.Name is null || f.Content is null || f.Kind is not ("xls" or "xlsx" or "xml" or "pdf") || f.Name.Length > 260) == true;
  if (bad) throw new ArgumentException("Fatura aktarım seçenekleri geçersiz.");
  // File content lengths and text length are summed as longs. For example, two 5,000,000-length
  // files plus 7,000,000 of text gives 17,000,000, which is rejected.
  if ((input.Files?.Sum(f => (long)f.Content.Length) ?? 0) + input.Text!.Length > 16_000_000) throw new ArgumentException("Fatura aktarım kaynakları toplam 16 MB sınırını aşıyor.");
 }
 internal async Task<object> FileInvoicePreview(string mode, FileInvoiceCommand input, CancellationToken ct)
 {
  await Demand(mode, "Oku", ct);
  CheckFileInvoice(mode, input);
  await using var conn = menu.SirketBaglantisiOlustur();
  await conn.OpenAsync(ct);
  // Serializable isolation together with HOLDLOCK in the lookups keeps the rows read stable while
  // the plan is built. The rollback that follows ensures the preview writes nothing.
  await using var t = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
  var plan = await FileInvoicePlanFor(conn, t, mode, input, ct);
  await t.RollbackAsync(ct);
  var ticket = new OrderImportTicket(Scope, mode, FileInvoiceInputHash(input), plan.Stamp, "", DateTime.UtcNow.AddMinutes(30), Guid.NewGuid().ToString("N"));
  return new
  {
   ticket = protection.CreateProtector("Quantum.FileInvoice.v1").Protect(JsonSerializer.Serialize(ticket, Json)),
   lines = plan.Lines.Select(l =>
   {
    var row = l.Source;
    // Unmatched customers and materials get id 0 and keep the names from the source row.
    var cariId = l.Customer is null ? 0 : Int(l.Customer, "CariId");
    var cariAdi = l.Customer is null ? l.Source.CustomerName : Text(l.Customer, "Adi");
    var materialId = l.Material is null ? 0 : Int(l.Material, "MalzemeId");
    var materialName = l.Material is null ? l.Source.MaterialName : Text(l.Material, "Adi");
    var warehouseId = l.WarehouseId;
    var status = l.Status;
    var serials = l.SerialLabels;
    var lot = l.LotLabel;
    var service = l.Material?.GetValueOrDefault("TeknikServisTakipli") is bool b1 && b1;
    var lots = l.Material?.GetValueOrDefault("LotTakibi") is bool b2 && b2;
    var inbound = DocumentLotRules.Direction(input.Options.Type) > 0;
    // SingleOrDefault throws if two selections name the same row.
    var sel = input.Selections?.SingleOrDefault(s => s.Row == l.Source.Row);
    return new { row, cariId, cariAdi, materialId, materialName, warehouseId, status, serials, lot, service, lots, inbound, sel };
   }),
   groups = plan.Groups.Select(g => new { g.Number, g.Document, g.Date, count = g.Lines.Length, g.Existing, total = g.Lines.Sum(l => ErpImportedInvoiceRules.Amounts(l.Source.Quantity, l.Source.Price, l.Source.Vat == 0 && l.Material is not null ? Num(l.Material, "Kdv") : l.Source.Vat, l.Source.Discounts).Total) }),
   diagnostics = plan.Diagnostics,
   summary = $"{plan.Groups.Count(g => !g.Existing)} yeni fatura, {plan.Groups.Count(g => g.Existing)} kayıtlı belge."
  };
 }
 private async Task<Dictionary<string, object?>?> FileInvoiceMatch(SqlConnection c, SqlTransaction? t, string table, string key, string code, int mapping, bool fallback, CancellationToken ct)
 {
  // Mapping 1–5 selects the Ozelkod1..Ozelkod5 column; 0 and 6 match on the given key column.
  var field = mapping is >= 1 and <= 5 ? "Ozelkod" + mapping : key;
  // Ordering by the table's id column makes TOP(1) return the lowest-id match.
  var rows = await Read(c, t, $"SELECT TOP(1) * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code ORDER BY {(table == "Cariler" ? "CariId" : table == "Malzemeler" ? "MalzemeId" : table == "Plasiyer" ? "PlasiyerId" : "ID")}", ct, ("@company", menu.SirketNo), ("@code", code));
  // Only under mapping 6 with fallback enabled does a miss retry the lookup against Ozelkod1.
  if (rows.Count == 0 && mapping == 6 && fallback) rows = await Read(c, t, "SELECT TOP(1) * FROM dbo.[" + table + "] WITH(HOLDLOCK) WHERE SirketKodu=@company AND Ozelkod1=@code", ct, ("@company", menu.SirketNo), ("@code", code));
  return rows.FirstOrDefault();
 }
}
