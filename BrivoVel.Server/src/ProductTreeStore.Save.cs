/*
 * Validates and saves a product tree write request inside one serializable SQL transaction. In
 * operations mode it replaces only the stored operations and updates the modifier stamp; otherwise
 * it saves the header, lines and operations together. Version checks against the stored tree and
 * any copy source reject stale edits with a 409. The header is merged over the stored one, unit
 * fields are resolved from the main material, references are checked, stamp fields are set, and
 * number and name uniqueness are checked under update locks. The id returned by the header write
 * is then used for lines, operations and the audit entry, and any exception rolls everything back
 * and is rethrown.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class ProductTreeStore
{
    /// <summary>
    /// An Id of 0 means a new tree; the result is an anonymous object that carries the saved id.
    /// </summary>
    internal async Task<object> Save(ProductTreeWrite input, CancellationToken ct)
    {
        if (input.Mode is not ("standard" or "route" or "operations"))
            throw new ArgumentException("Ürün ağacı modu geçersiz.");
        if (input.Header is null || input.Id < 0)
            throw new ArgumentException("Ürün ağacı kaydı geçersiz.");
        // Serializable isolation, together with the UPDLOCK/HOLDLOCK hints below, keeps number
        // generation and the uniqueness checks stable until commit.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var source = input.CopyFrom is null ? null : await Raw(input.CopyFrom.Id, tx, ct);
            // A copy source is accepted only for a new tree, and only if its current version still
            // matches the version the client sent.
            if (source is not null && (input.Id != 0 || SectoralDefinitionStore.Version(source) != input.CopyFrom!.Version))
                throw new CardRuleException("Kopya kaynak ağacı değişti. Yeniden açın.", 409);
            var old = input.Id > 0 ? await Raw(input.Id, tx, ct) : null;
            if (old is not null && SectoralDefinitionStore.Version(old) != input.Version)
                throw new CardRuleException("Ürün ağacı değişti. Yeniden açın.", 409);
            if (input.Mode == "operations")
            {
                // Operations mode needs a stored tree and rejects lines or a copy source.
                if (old is null || input.Lines is not null || input.CopyFrom is not null) throw new ArgumentException("Operasyonlar için kayıtlı ürün ağacı seçin.");
                await SaveOperations(tx, input.Id, input.Operations, old.Operations, ct, input.ConfirmLinkedDelete);
                await Write(tx, "UrunAgaclari", input.Id, new() { ["Degistiren"] = context.Login, ["DegistirenAdiSoyadi"] = context.Name + " · Web App", ["DegistirmeTarihi"] = DateTime.Now }, ct);
                await Audit(tx, input.Id, old.Header, "Operasyonları Düzenle", ct);
                await tx.CommitAsync(ct);
                return new { id = input.Id };
            }
            // Parsed request fields override the stored header, so a field the client omits keeps
            // its stored value.
            var header = Merge(old?.Header, ProductionDefinitions.Parse(ProductTrees.Header, input.Header));
            var mid = I(header, "AnaMalzemeId");
            var item = await Material(mid, tx, ct);
            // The material type check runs only on create or when the main material changes.
            if (old is null || I(old.Header, "AnaMalzemeId") != mid)
            {
                if (!ProductTrees.AllowsMaterial("products", I(item, "Turu"))) throw new ArgumentException("Ana ürün türünü kontrol edin.");
            }
            // The main product must be active only when a tree is first created.
            if (old is null && item.GetValueOrDefault("Aktif") is not true) throw new ArgumentException("Ana ürün kullanıma kapalı.");
            // A BirimSira of 0 becomes 1, and BirimCarpan is passed as null when the header has no
            // value for it.
            var unit = InvoiceUnits.Resolve(item, new InvoiceLineInput(0, mid, S(header, "Birim"), N(header, "Miktar"), 0, 0, [], "", I(header, "BirimSira") == 0 ? 1 : I(header, "BirimSira"), header.GetValueOrDefault("BirimCarpan") is null ? null : N(header, "BirimCarpan")));
            // AnaMiktar is the quantity in the resolved unit's factor; for example, Miktar 5 with
            // a factor of 12 gives 60.
            header["Birim"] = unit.Name; header["BirimSira"] = unit.Sequence; header["BirimCarpan"] = unit.Factor; header["AnaMiktar"] = N(header, "Miktar") * unit.Factor;
            // In other modes, an existing tree keeps its merged start date.
            if (input.Mode == "standard" || old is null) header["BaslangicTarihi"] = header.GetValueOrDefault("Tarih");
            await Ref(tx, "MalzemeAmbarlari", "ID", header.GetValueOrDefault("AmbarId"), ct);
            // A zero AmbarId is rejected only after the reference lookup has run.
            if (I(header, "AmbarId") == 0) throw new ArgumentException("Ambar seçin.");
            await Ref(tx, "UretimKaliteKontrolKriterleri", "Id", header.GetValueOrDefault("SonUrunKaliteKontrolSetiId"), ct);
            if (old is null)
            {
                header["SirketKodu"] = context.Company; header["BolumKodu"] = context.Policy?.GetValueOrDefault("TreeDepartment") ?? context.Access.Departments.FirstOrDefault() ?? ""; header["Ekleyen"] = context.Login; header["EkleyenAdiSoyadi"] = context.Name + " · Web App"; header["EklemeTarihi"] = DateTime.Now;
                header.TryAdd("Aktif", true); header.TryAdd("Taslak", false); header.TryAdd("Onaylandi", false);
            }
            else { header["Degistiren"] = context.Login; header["DegistirenAdiSoyadi"] = context.Name + " · Web App"; header["DegistirmeTarihi"] = DateTime.Now; }
            // An empty number becomes the highest Id in the company plus one; for example, a
            // highest Id of 41 gives "42".
            if (string.IsNullOrWhiteSpace(S(header, "No"))) { var row = await Rows(tx, "SELECT ISNULL(MAX(Id),0)+1 n FROM dbo.UrunAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c", ct, ("@c", context.Company)); header["No"] = row[0]["n"]!.ToString(); }
            // Id<>@id leaves the tree itself out of the check; for a new tree the value 0 matches
            // no row.
            var sameNo = await Rows(tx, "SELECT Id FROM dbo.UrunAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@n AND Id<>@id", ct, ("@c", context.Company), ("@n", S(header, "No")), ("@id", input.Id));
            if (sameNo.Count != 0) throw new CardRuleException("Bu numaralı ürün ağacı mevcut.", 409);
            // Name uniqueness is enforced only for brand-new trees, not for copies or edits.
            if (old is null && source is null && (await Rows(tx, "SELECT Id FROM dbo.UrunAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND Adi=@n", ct, ("@c", context.Company), ("@n", S(header, "Adi")))).Count != 0)
                throw new CardRuleException("Bu isimli ürün ağacı mevcut.", 409);
            var headerFields = Fields(header, ProductTrees.Header);
            // Server-set stamp and derived fields are copied in explicitly when present, since
            // only what ends up in headerFields reaches Write.
            foreach (var field in new[] { "SirketKodu", "BolumKodu", "Ekleyen", "EkleyenAdiSoyadi", "EklemeTarihi", "Degistiren", "DegistirenAdiSoyadi", "DegistirmeTarihi", "AnaMiktar", "BaslangicTarihi", "Onaylandi" })
                if (header.ContainsKey(field)) headerFields[field] = header[field];
            var id = await Write(tx, "UrunAgaclari", input.Id, headerFields, ct);
            // Lines are keyed to the id from Write, so a new tree's lines get the newly created
            // id.
            await SaveLines(tx, id, input.Lines, old?.Lines ?? [], ct, source?.Lines, input.ConfirmLinkedDelete, input.AllowDuplicateLines, old is not null, input.Mode);
            await SaveOperations(tx, id, input.Operations, old?.Operations ?? [], ct, input.ConfirmLinkedDelete);
            await Audit(tx, id, header, old is null ? "Ekle" : "Düzenle", ct);
            await tx.CommitAsync(ct);
            return new { id };
        }
        catch { await tx.RollbackAsync(CancellationToken.None); throw; }
    }
}
