/*
 * Saves a product tree's detail lines and operation rows inside the caller's SQL transaction. Each
 * submitted row is merged onto its stored snapshot, or onto a copy source, validated, and written
 * in parent-before-child order. Written Ids are then collected so that parent references can be
 * mapped from submitted keys to database Ids. Stored rows missing from the submission are deleted
 * afterwards; for detail lines, their linked operations are removed and the deletion is logged
 * first.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Ürün ağacının satır, alt ağaç ve operasyon kalemlerini aynı T-SQL transaction'ı içinde birleştirir.</summary>
internal sealed partial class ProductTreeStore
{
    /// <summary>
    /// Each read builds a new store over the same connection and timeout. It copies the current
    /// context but passes 0 in the second position and false in the tenth, and uses an empty policy
    /// dictionary when Policy is null.
    /// </summary>
    private TreeWorkOrderStore WorkOrderStore => new(connection, new ProductionDocumentContext(context.Company, 0, context.UserId, context.Login, context.Name, context.Scope, context.Access, context.Admin, context.CanPrices, false, context.Policy ?? new Dictionary<string, object?>()), timeout);

    private async Task SaveLines(SqlTransaction t, int id, RecipeRowWrite[]? input, Dictionary<string, object?>[] old, CancellationToken ct, Dictionary<string, object?>[]? copyLines = null, bool confirmLinkedDelete = false, bool allowDuplicateLines = false, bool existingTree = false, string mode = "standard")
    {
        if (input is null) return;
        // Ids of 0 may repeat because they mark new rows; any nonzero Id given twice rejects the
        // whole batch.
        if (input.Length > 10000 || input.Any(r => r is null || r.Values is null) || input.GroupBy(r => r.Id).Any(g => g.Key != 0 && g.Count() > 1)) throw new ArgumentException("Ağaç kalemlerini kontrol edin.");
        var prepared = input.Select((r, i) =>
        {
            // New rows get int.MinValue + index as their key, so the third new row (i = 2) gets
            // int.MinValue + 2. This keeps them distinct from each other and from positive stored
            // Ids, and lets other rows reference them as parents before they have a database Id.
            int key = r.Id == 0 ? int.MinValue + i : r.Id;
            // A positive Id must match a row in the stored snapshot, and a CopyLineId must match a
            // row in copyLines; otherwise access is denied. A new row without a copy source merges
            // onto null.
            Dictionary<string, object?>? o = r.Id > 0 ? old.SingleOrDefault(o => I(o, "Id") == r.Id) ?? throw new ErpAccessDeniedException() : r.CopyLineId > 0 ? copyLines?.SingleOrDefault(o => I(o, "Id") == r.CopyLineId) ?? throw new ErpAccessDeniedException() : null;
            return (Key: key, Old: o, Values: ProductionDefinitions.Parse(ProductTrees.Lines, r.Values!));
        }).ToArray();
        var rows = prepared.Select(r => (r.Key, r.Old, r.Values, New: Merge(r.Old, r.Values))).ToArray();
        // Depths come from the merged parent keys, so the loop at 33 writes every parent before
        // its children.
        var depths = ProductTrees.HierarchyDepths(rows.Select(r => (r.Key, I(r.New, "UstAgacDetayId"))));
        foreach (var r in rows.Where(r => r.Old is null))
        {
            // Only new rows are checked. A row is a duplicate when another submitted row has the
            // same material and the same parent.
            if (!rows.Any(other => other.Key != r.Key && I(other.New, "MalzemeId") == I(r.New, "MalzemeId") && I(other.New, "UstAgacDetayId") == I(r.New, "UstAgacDetayId"))) continue;
            if (r.New.GetValueOrDefault("HizmetKalemi") is true && I(r.New, "UstAgacDetayId") == 0) throw new CardRuleException("Aynı seviyede bu hizmet zaten eklenmiş.");
            if (!allowDuplicateLines) throw new CardRuleException("Malzeme aynı konumda zaten var. Yinelenen kalemi eklemeyi onaylayın.", 409);
        }
        var ids = new Dictionary<int, int>();
        // Writing parents first guarantees that ids already holds a parent's written Id when a
        // child reaches 60.
        foreach (var r in rows.OrderBy(r => depths[r.Key]))
        {
            var v = Fields(r.New, ProductTrees.Lines); int mid = I(v, "MalzemeId"); var m = await Material(mid, t, ct);
            string lockedKind = v.GetValueOrDefault("HizmetKalemi") is true ? "services" : mode == "route" ? "route-materials" : "materials";
            // The material-kind check is skipped only when a stored row keeps both its material
            // and its service flag.
            if (!(r.Old is not null && I(r.Old, "MalzemeId") == mid && (r.Old.GetValueOrDefault("HizmetKalemi") is true) == (v.GetValueOrDefault("HizmetKalemi") is true)) && !ProductTrees.AllowsMaterial(lockedKind, I(m, "Turu"))) throw new ArgumentException("Kalem malzeme/hizmet türünü kontrol edin.");
            // An inactive material can still be added to an existing tree if the save is in route
            // mode or the row is a service item.
            if (r.Old is null && m.GetValueOrDefault("Aktif") is not true && (!existingTree || mode != "route" && v.GetValueOrDefault("HizmetKalemi") is not true)) throw new ArgumentException("Pasif malzeme yeni kaleme eklenemez.");
            int sequence = I(v, "BrmSira");
            // A unit sequence of 0 is sent as 1, and a missing factor is passed as null. The
            // resolved name, sequence and factor then replace the submitted ones.
            var unit = InvoiceUnits.Resolve(m, new(0, mid, S(v, "Brm")!, N(v, "BrutMiktar"), 0, 0, [], "", sequence == 0 ? 1 : sequence, v.GetValueOrDefault("BrmCarpan") is null ? null : N(v, "BrmCarpan")));
            v["Brm"] = unit.Name; v["BrmSira"] = unit.Sequence; v["BrmCarpan"] = unit.Factor;
            v["FireMiktar"] = ProductTrees.Waste(N(v, "BrutMiktar"), N(v, "NetMiktar"));
            v["HizmetTutar"] = N(v, "BrutMiktar") * N(v, "HizmetFiyat");
            // Without price rights, sending a service price is refused. For stored rows, the old
            // price is kept and the amount is recomputed from it, so a gross quantity of 3 at a
            // stored price of 20 gives 60.
            if (!context.CanPrices && r.Values.ContainsKey("HizmetFiyat")) throw new ErpAccessDeniedException();
            if (!context.CanPrices && r.Old is not null)
            {
                v["HizmetFiyat"] = r.Old.GetValueOrDefault("HizmetFiyat");
                v["HizmetTutar"] = N(v, "BrutMiktar") * N(r.Old, "HizmetFiyat");
            }
            // A code outside -1..2 is accepted only when it equals the stored row's code.
            if (!new[] { -1, 0, 1, 2 }.Contains(I(v, "GCKod")) && (r.Old is null || I(v, "GCKod") != I(r.Old, "GCKod"))) throw new ArgumentException("Girdi/çıktı türü geçersiz.");
            // An out-of-range supply code passes only when unchanged from the stored row, and the
            // stored display text is kept. Otherwise the text is looked up from the supply table.
            int supply = I(v, "KarsilamaSekli"); if (supply < 0 || supply >= ProductTrees.Supply.Length)
            {
                if (r.Old is null || I(r.Old, "KarsilamaSekli") != supply) throw new ArgumentException("Karşılama şekli geçersiz.");
                v["KarsilamaSekliYazi"] = r.Old.GetValueOrDefault("KarsilamaSekliYazi");
            }
            else v["KarsilamaSekliYazi"] = ProductTrees.Supply[supply];
            await Ref(t, "MalzemeAmbarlari", "AmbarKodu", v.GetValueOrDefault("AmbarKodu"), ct); await Ref(t, "IsIstasyonlari", "Id", v.GetValueOrDefault("IsIstasyonId"), ct); await Ref(t, "UretimKaliteKontrolKriterleri", "Id", v.GetValueOrDefault("KaliteKontrolId"), ct);
            await ValidateVariant(mid, I(v, "VaryantMalzemeTabloId"), t, ct);
            // The match is on OperasyonId among this tree's operation rows. HOLDLOCK keeps that
            // range locked until the transaction ends.
            if (I(v, "TuketimOperasyonId") > 0 && (await Rows(t, "SELECT Id FROM dbo.UrunAgacOperasyonlari WITH(HOLDLOCK) WHERE [Agacıd]=@id AND OperasyonId=@op", ct, ("@id", id), ("@op", I(v, "TuketimOperasyonId")))).Count == 0) throw new ArgumentException("Tüketim operasyonu bu ağaca ait değil.");
            // The parent must be another row of this submission; a key absent from ids throws.
            int parent = I(v, "UstAgacDetayId"); v["UstAgacDetayId"] = parent == 0 ? 0 : ids[parent];
            v["UstMalzemeId"] = parent == 0 ? 0 : I(rows.Single(p => p.Key == parent).New, "MalzemeId");
            v["AgacId"] = id;
            ids[r.Key] = await Write(t, "UrunAgaciDetaylari", r.Key > 0 ? r.Key : 0, v, ct);
        }
        // Stored lines not written in this save are treated as removed.
        foreach (var o in old.Where(o => !ids.ContainsKey(I(o, "Id"))))
        {
            // Their operation rows are locked and removed first, honouring the linked-delete
            // confirmation. The removal is logged, and the line is then deleted, scoped to this
            // tree.
            var v = o; var ch = await Rows(t, "SELECT Id FROM dbo.UrunAgacOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE [Agacıd]=@a AND AgacDetayId=@id", ct, ("@a", id), ("@id", I(v, "Id")));
            await RemoveOperations(t, id, [.. ch.Select(r => I(r, "Id"))], confirmLinkedDelete, ct); var m = await Material(I(v, "MalzemeId"), t, ct);
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 3, 1, id, "Ürün Ağacı Kalemi Sil", false, ct, true, null, ErpBusinessLog.Card(m.GetValueOrDefault("Kodu"), m.GetValueOrDefault("Adi"), v.GetValueOrDefault("Aciklama")));
            await Execute(t, "DELETE dbo.UrunAgaciDetaylari WHERE Id=@id AND AgacId=@a", ct, ("@id", I(v, "Id")), ("@a", id));
        }
    }
    private async Task SaveOperations(SqlTransaction t, int id, RecipeRowWrite[]? input, Dictionary<string, object?>[] old, CancellationToken ct, bool confirmLinkedDelete = false)
    {
        if (input is null) return;
        if (input.Length > 10000 || input.Any(r => r is null || r.Values is null) || input.GroupBy(r => r.Id).Any(g => g.Key != 0 && g.Count() > 1)) throw new ArgumentException("Operasyonları kontrol edin.");
        // Operations use the same key scheme as lines. Rows with Id <= 0 merge onto null, and
        // depths follow UstId.
        var rows = input.Select((r, i) => (Key: r.Id == 0 ? int.MinValue + i : r.Id, Values: Merge(r.Id <= 0 ? null : old.SingleOrDefault(o => I(o, "Id") == r.Id) ?? throw new ErpAccessDeniedException(), ProductionDefinitions.Parse(ProductTrees.Operations, r.Values!)))).ToArray(); var depths = ProductTrees.HierarchyDepths(rows.Select(r => (r.Key, I(r.Values, "UstId")))); var ids = new Dictionary<int, int>();
        foreach (var r in rows.OrderBy(r => depths[r.Key]))
        {
            var v = Fields(r.Values, ProductTrees.Operations);
            await Ref(t, "UretimOperasyonlari", "Id", v.GetValueOrDefault("OperasyonId"), ct); await Ref(t, "Makineler", "Id", v.GetValueOrDefault("OzelMakineId"), ct); await Ref(t, "IsIstasyonlari", "Id", v.GetValueOrDefault("IsIstasyonId"), ct);
            // A linked detail line must belong to this tree.
            if (I(v, "AgacDetayId") > 0 && (await Rows(t, "SELECT Id FROM dbo.UrunAgaciDetaylari WHERE Id=@d AND AgacId=@a", ct, ("@d", I(v, "AgacDetayId")), ("@a", id))).Count != 1) throw new ErpAccessDeniedException();
            v["Agacıd"] = id;
            v[r.Key > 0 ? "DuzenleyenKullanici" : "EkleyenKullanici"] = context.Name + " · Web App";
            // UstId is mapped to its parent's written Id, which the depth ordering ensures exists.
            v[r.Key > 0 ? "DuzenlemeTarihi" : "EklemeTarihi"] = DateTime.Now; v["UstId"] = I(v, "UstId") == 0 ? 0 : ids[I(v, "UstId")];
            ids[r.Key] = await Write(t, "UrunAgacOperasyonlari", r.Key > 0 ? r.Key : 0, v, ct);
        }
        // Stored operations absent from the submission are removed in one call.
        await RemoveOperations(t, id, [.. old.Where(o => !ids.ContainsKey(I(o, "Id"))).Select(r => I(r, "Id"))], confirmLinkedDelete, ct);
    }
}
