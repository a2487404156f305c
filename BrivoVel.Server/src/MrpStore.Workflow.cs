/*
 * Supports the work-order step of MrpStore: stock figures for the preview, creating one order from
 * a product-tree row, and undoing the orders of a closed plan. All three run inside the caller's
 * transaction and read cards through Ref, so access checks and locks match the rest of the class.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data.Common;
using System.Globalization;
namespace BrivoVel.Server;
internal sealed partial class MrpStore
{
    /// <summary>
    /// Adds stock totals to each preview row and returns column definitions for up to ten
    /// warehouses, skipping those with BozukUrunAmbari set, ordered by RehberSira and then ID.
    /// </summary>
    private async Task<object[]> FillWorkStocks(Dictionary<string, object> plan, List<Dictionary<string, object>> rows, SqlTransaction t, CancellationToken ct)
    {
        var warehouses = await Rows(t, "SELECT TOP(10) ID,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND ISNULL(BozukUrunAmbari,0)=0 ORDER BY ISNULL(RehberSira,2147483647),ID", ct, ("@company", context.Company));
        // Stock is the sum of base quantity times GirisCikisKodu per material and warehouse code.
        // It is limited to the caller's departments unless unrestricted, and GizliBelge lines are
        // excluded without hidden permission.
        var stocks = await Rows(t, $"SELECT h.MalzemeId,h.AmbarKodu,SUM(ISNULL(h.AnaMiktari,0)*ISNULL(h.GirisCikisKodu,0)) Quantity FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@company AND (@all=1 OR ISNULL(h.BolumKodu,'')='' OR h.BolumKodu IN(SELECT value FROM {SqlXmlList.Rows("@departments")})) AND h.MalzemeId IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@materials")}) {(context.CanHidden ? "" : "AND ISNULL(h.GizliBelge,0)=0")} GROUP BY h.MalzemeId,h.AmbarKodu", ct, ("@company", context.Company), ("@materials", SqlXmlList.Serialize(rows.Select(r => I(r, "materialId")).Distinct())), ("@all", context.Access.Unrestricted), ("@departments", SqlXmlList.Serialize(context.Access.Departments)));
        // The plan's warehouse is resolved to its code, because stock rows carry codes rather than
        // ids; a plan without a warehouse gives an empty code.
        var planWarehouse = I(plan, "AmbarId") > 0 ? S(await Ref("MalzemeAmbarlari", "ID", I(plan, "AmbarId"), t, ct), "AmbarKodu") : "";
        foreach (var row in rows)
        {
            var rowsForMaterial = stocks.Where(s => I(s, "MalzemeId") == I(row, "materialId")).ToArray();
            row["totalStock"] = rowsForMaterial.Sum(s => N(s, "Quantity"));
            // warehouseStock is 0 when the plan has no warehouse; otherStock covers every other
            // non-empty code, including warehouses beyond the ten columns.
            row["warehouseStock"] = rowsForMaterial.Where(s => S(s, "AmbarKodu") == planWarehouse && planWarehouse != "").Sum(s => N(s, "Quantity"));
            row["otherStock"] = rowsForMaterial.Where(s => S(s, "AmbarKodu") != "" && S(s, "AmbarKodu") != planWarehouse).Sum(s => N(s, "Quantity"));
            // AmbStok0 to AmbStok9 follow the warehouse order returned above.
            for (var i = 0; i < warehouses.Count; i++) row["AmbStok" + i] = rowsForMaterial.Where(s => S(s, "AmbarKodu") == S(warehouses[i], "AmbarKodu")).Sum(s => N(s, "Quantity"));
        }
        var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        return [.. warehouses.Select((w, i) =>
        {
            // A label uses the trimmed name, or the code when the name is blank, cut to six
            // characters before "Stok" is added.
            var name = S(w, "Adi").Trim(); if (name == "") name = S(w, "AmbarKodu"); if (name.Length > 6) name = name[..6];
            // Duplicates, compared case-insensitively, get 2, 3 and so on: two warehouses whose
            // names start with "Merkez" become MerkezStok and MerkezStok2.
            var baseName = name + "Stok"; var final = baseName; var number = 2; while (!names.Add(final)) final = baseName + number++;
            return new { column = "AmbStok" + i, label = final };
        })];
    }
    /// <summary>
    /// Creates one work order for a product-tree row and returns its id.
    /// </summary>
    private async Task<int> CreateWork(Dictionary<string, object> plan, Dictionary<string, object> row, decimal quantity, MrpWork input, SqlTransaction t, CancellationToken ct)
    {
        var tree = await Ref("UrunAgaclari", "Id", I(row, "treeId"), t, ct);
        var material = await Ref("Malzemeler", "MalzemeId", I(row, "materialId"), t, ct);
        // The resolved unit factor converts the entered quantity to base units: 4 with factor 12
        // stores AnaMiktari 48.
        var unit = InvoiceUnits.Resolve(material, new(0, I(row, "materialId"), S(row, "unit"), quantity, 0, 0, [], "", I(row, "sequence"), N(row, "factor"), null));
        // CurrentDate uses the current time; otherwise the plan's date is used, falling back to
        // the current time when missing.
        var date = input.CurrentDate ? DateTime.Now : plan.GetValueOrDefault("Tarih") ?? (object)DateTime.Now;
        // Quality control is on when requested or when the tree has a default set. An explicit
        // QualityId overrides the tree's set, and the chosen id must exist.
        var quality = input.Quality || I(tree, "SonUrunKaliteKontrolSetiId") > 0;
        var qualityId = input.Quality && input.QualityId > 0 ? input.QualityId : I(tree, "SonUrunKaliteKontrolSetiId");
        if (qualityId > 0) await Ref("UretimKaliteKontrolKriterleri", "Id", qualityId, t, ct);
        // New orders start with Durumu 1 and link to the plan and the root tree. They need serial
        // or lot tracking when requested, or when the material has lot, service or serial-number
        // tracking.
        var values = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["MalzemeId"] = I(row, "materialId"), ["Aciklama"] = input.Description, ["AnaMiktari"] = quantity * unit.Factor, ["Miktar"] = quantity, ["Brm"] = unit.Name, ["BrmSira"] = unit.Sequence, ["BrmCarpani"] = unit.Factor, ["Tarih"] = date, ["UrunAgaciId"] = I(tree, "Id"), ["Durumu"] = 1, ["AnaUrunAgacId"] = I(row, "rootTreeId"), ["Acil"] = input.Urgent, ["ZamanAtamasiTuru"] = input.TimeKind, ["ZamanAtamasiAciklama"] = new[] { "Acil Islemlerden Sonra", "Normal Zaman", "Hemen" }[input.TimeKind], ["SeriliLotOlusacak"] = input.SerialLot || material.GetValueOrDefault("LotTakibi") is true || material.GetValueOrDefault("TeknikServisTakipli") is true || material.GetValueOrDefault("SeriNoZorunlu") is true, ["KaliteKontrolVar"] = quality, ["KaliteKontrolDinamikId"] = qualityId > 0 ? qualityId : null, ["PlanlamaId"] = I(plan, "Id"), ["EklemeZamani"] = DateTime.Now, ["EkleyenKullaniciAdi"] = context.UserName + " · Web App", ["EkleyenKullaniciId"] = context.UserId };
        // The writer receives a lookup that loads materials through Ref, so the cards it reads get
        // the same access check and lock.
        var workId = await new ProductTreeWorkOrderWriter(connection, new ProductTreeWorkContext(context.Company, context.UserId, context.UserName, context.Login, context.Department), timeout).Create(t, values, tree, async mid => await Ref("Malzemeler", "MalzemeId", mid, t, ct), false, ct);
        return workId;
    }
    /// <summary>
    /// Only a closed plan can be undone; otherwise nothing changes and 0 is returned. Only orders
    /// with Durumu 0 or 1 and no production records are removed.
    /// </summary>
    private async Task<int> UndoWork(Dictionary<string, object> plan, SqlTransaction t, CancellationToken ct)
    {
        if (plan.GetValueOrDefault("Kapandi") is not true) return 0;
        var works = await Rows(t, "SELECT * FROM dbo.UrunAgacIsemirleri WITH(UPDLOCK,HOLDLOCK) WHERE PlanlamaId=@plan AND SirketKodu=@company AND Durumu IN(0,1) AND NOT EXISTS(SELECT 1 FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri p WHERE p.UrunAgaciIsEmriId=UrunAgacIsemirleri.Id)", ct, ("@plan", I(plan, "Id")), ("@company", context.Company));
        foreach (var work in works)
        {
            // Non-admins may remove only orders they added; orders with no recorded creator are
            // allowed.
            if (!context.Admin && work.GetValueOrDefault("EkleyenKullaniciId") != null && I(work, "EkleyenKullaniciId") != context.UserId) throw new CardRuleException("Yalnız kendi eklediğiniz iş emirlerini silebilirsiniz.", 409);
            // A FasonHareketleri row linked through FasonTakibi blocks the whole undo with 409;
            // because Work commits only on success, earlier deletions roll back.
            if ((await Rows(t, "SELECT TOP(1) f.Id FROM dbo.FasonTakibi f WITH(UPDLOCK,HOLDLOCK) JOIN dbo.FasonHareketleri d WITH(UPDLOCK,HOLDLOCK) ON d.FasonTakipId=f.Id WHERE f.AnaUrunAgaciIsEmriId=@id", ct, ("@id", I(work, "Id")))).Count > 0) throw new CardRuleException("İş emrinin fason hareketleri bulunuyor.", 409);
            // The log entry is written before deletion, while the order's values are still
            // readable.
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 49, 3, I(work, "Id"), "MRP · Bağlı İş Emri Sil", false, ct, true, null, ErpBusinessLog.Fields(("No", S(work, "No")), ("Tarih", work.GetValueOrDefault("Tarih") is DateTime d ? d.ToString("dd.MM.yyyy") : ""), ("Planlama", S(plan, "No")), ("Miktar", N(work, "Miktar").ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + S(work, "Brm")), ("Açıklama", S(work, "Aciklama"))));
            // Dependent rows are deleted first and the order itself last.
            foreach (var (table, key) in new[] { ("UrunAgacIsemirDetaylari", "UrunAgaciIsEmriId"), ("UrunAgacIsemirleriOperasyonlari", "UrunAgaciIsEmriId"), ("FasonTakibi", "AnaUrunAgaciIsEmriId"), ("UrunAgacIsemirleri", "Id") })
            {
                await using var delete = new SqlCommand($"DELETE FROM dbo.[{table}] WHERE [{key}]=@id", connection, t) { CommandTimeout = timeout };
                delete.Parameters.AddWithValue("@id", I(work, "Id"));
                await delete.ExecuteNonQueryAsync(ct);
            }
        }
        if (works.Count > 0)
        {
            // The plan is reopened only when at least one order was removed.
            await Write(t, "UretimPlanlama", I(plan, "Id"), new() { ["Kapandi"] = false }, ct);
            await Audit(t, "plans", I(plan, "Id"), plan, "İş Emirlerini Geri Al", ct);
        }
        return works.Count;
    }
}
