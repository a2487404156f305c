/*
 * Builds a material serial-number report. It first validates the parameters and returns an empty
 * demo payload in demo mode. Otherwise it checks access, loads the material row, the company's
 * setting for hiding cancelled movements and the company's warehouse list, then reads the serial
 * rows. In totals mode each row gets an id copied from its serial id; in detail mode each row gets
 * a document-type label.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace BrivoVel.Server;
internal sealed partial class MaterialService
{
    public async Task<object> Series(string warehouse, int id, int serialId, bool totals, CancellationToken ct, MaterialMovementCatalog? movementCatalog = null)
    {
        // A warehouse filter is allowed only with totals, so a non-empty warehouse with totals
        // false is rejected; serialId zero passes, negatives do not.
        if (id <= 0 || serialId < 0 || warehouse?.Length > 100 || !totals && !string.IsNullOrEmpty(warehouse)) throw new ArgumentException("Seri raporu parametreleri geçersiz.");
        var columns = SqlMaterialSerialReader.Columns(totals); if (Demo) return new { rows = Array.Empty<object>(), columns, main = Array.Empty<object>(), data = new { id, code = "", name = "Örnek ortam" }, demo = true };
        var access = await Access(ct); var guard = new MaterialRelatedSourceRules(Path.Combine(AppContext.BaseDirectory, "Configuration")); guard.Validate();
        await using var erp = _context.SirketBaglantisiOlustur(); await erp.OpenAsync(ct);
        var row = await Row(erp, null, id, access, false, ct); await using var db = _context.SistemBaglantisiOlustur(); await db.OpenAsync(ct);
        var hidden = await SqlRowReader.Read(db, null, "SELECT IptalHareketlerGorunmesin FROM dbo.Sirketler WHERE ID=@company", _options.CommandTimeoutSeconds, ct, ("@company", _context.AktifSirket.Id));
        // Exactly one company row must come back, otherwise the request is treated as access
        // denied.
        if (hidden.Count != 1) throw new ErpAccessDeniedException();
        CustomerAccess? auxiliary = null; if (!totals)
            try { auxiliary = await identities.CustomersAsync(_context.AktifKullanici, _context.SirketNo, ct, "4-1-1"); } catch (ErpAccessDeniedException) { }
        var warehouses = await SqlRowReader.Read(erp, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", _options.CommandTimeoutSeconds, ct, ("@company", _context.SirketNo));
        // The warehouse must match one of the company's codes after trimming, ignoring case, for
        // example " a01" matches "A01".
        if (!string.IsNullOrEmpty(warehouse) && !warehouses.Any(item => string.Equals(Convert.ToString(item.GetValueOrDefault("code")), warehouse.Trim(), StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Ambar şirket kapsamında değil.");
        var rows = await new SqlMaterialSerialReader(_options).Read(erp, _context.SirketNo, access, auxiliary, id, totals, serialId, warehouse, hidden[0]["IptalHareketlerGorunmesin"] is true, ct);
        // Invalid rows get a fixed label, type "38" gets an empty label, and other types use the
        // catalog or empty; the raw code is then removed and the source rules are validated again.
        foreach (var item in rows) if (totals) item["id"] = item["MalzemeSeriId"]; else { var valid = item["Gecerli"] is true; var type = Convert.ToString(item.GetValueOrDefault("BelgeTuruKodu")) ?? ""; item["BelgeTuru"] = valid ? type == "38" ? "" : movementCatalog?.Data.Types.GetValueOrDefault(type) ?? "" : "Geçersiz (Belge detayı yok)"; item.Remove("BelgeTuruKodu"); } guard.Validate();
        return new { rows, columns, main = warehouses, data = new { id, code = row!["Kodu"], name = row["Adi"] }, demo = false };
    }
}
internal sealed record MaterialBarcodeSave(int Id, string Version, string Scope, string RelatedVersion, string Barcode, int Unit, decimal Price, int Priority, bool Delete = false, string? DuplicateVersion = null);
internal sealed record MaterialCentralImageInput(int BarcodeId, string Version, string Scope, string MainVersion, string BarcodeVersion, string? ImageVersion = null, string? Base64 = null, bool Confirmed = false, bool AllowLegacyHttp = false);
