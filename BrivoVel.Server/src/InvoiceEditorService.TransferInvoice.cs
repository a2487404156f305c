/*
 * Copies an invoice from the active company into another company the user may select, in two
 * passes tied together by a hash: a preview pass and a save pass. Both passes run the same reads
 * on one source connection inside a serializable transaction, with lock hints on the queries. The
 * reads run first in the source database and then, after the connection's database is switched, in
 * the target database. The preview commits without writing and returns a SHA-256 version of
 * everything read, plus the mapping outcome. The save pass recomputes that version and proceeds
 * only when the caller echoes it with the needed confirmations; it then inserts the header, the
 * lines and possibly a customer movement, and logs the transfer in both companies before one
 * commit.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// With save false it returns a preview object; with save true it returns the new document id.
    /// Every refusal throws, and leaving the method without CommitAsync lets the disposed
    /// transaction roll back.
    /// </summary>
    internal async Task<object> TransferInvoice(string kind, int id, InvoiceCompanyTransfer input, bool save, CancellationToken ct)
    {
        await Authorize(kind, false, ct);
        // Demo mode and non-positive ids are refused with 409 before any database work.
        if (Demo || id <= 0) throw new BrivoVel.Application.CardRuleException("Aktarılacak gerçek fatura seçin.", 409);
        await Scope(kind, id, ct);
        var targets = await menu.YetkiliSirketlerAsync(ct);
        // A target outside the companies the user may select is reported as access denied, not as
        // not found.
        var target = targets.SingleOrDefault(item => item.Id == input.TargetCompanyId) ?? throw new ErpAccessDeniedException();
        var (targetConnection_, _) = await new SqlCompanyCatalog(settings).ResolveAsync(target.Id, ct);
        // This database name comes from the catalog's connection string and is checked below
        // against the company definition in Sirketler.
        var targetDatabase = new SqlConnectionStringBuilder(targetConnection_).InitialCatalog;
        using var c = menu.SirketBaglantisiOlustur();
        string sourceDatabase;
        await c.OpenAsync(ct);
        // The source database name is kept so the connection can switch back before writing the
        // source log.
        sourceDatabase = c.Database;
        // Serializable isolation plus the lock hints keep the rows read in this pass stable until
        // commit, so the hash and any writes in a save pass rest on the same data.
        using var t = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var state = await ReadCancellation(c, t, id, ct);
        await ValidateInvoiceSnapshotScope(c, t, kind, state.Header, ct);
        var h = state.Header;
        // A single line with no positive material id or quantity refuses the whole transfer.
        if (state.Lines.Any(l => N(l, "MalzemeId") <= 0 || N(l, "Miktar") <= 0m)) throw new ErpAccessDeniedException();
        // The system connection is used only to learn the system database name.
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The query runs through c inside t, using a three-part name so its locks join the
        // transaction, and doubling ']' keeps the bracket quoting intact. When source and target
        // are the same company, only one row comes back, and both Single calls below pick it.
        var companies = await Rows(c, t, $"SELECT ID,SirketKodu,DatabaseAyri,SqlDatabaseName,VNo,TckNo,SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM [{system.Database.Replace("]", "]]")}].dbo.Sirketler WITH(HOLDLOCK) WHERE ID IN(@source,@target) ORDER BY ID", ct, ("@source", menu.AktifSirket.Id), ("@target", target.Id));
        var source = companies.Single(r => S(r, "SirketKodu") == menu.SirketNo);
        var targetRow = companies.Single(r => S(r, "SirketKodu") == target.Code);
        // For example, with DatabaseAyri set and SqlDatabaseName " Firm2 " this yields "Firm2".
        // Otherwise it falls back to the shared business database setting, or to the system
        // database when that setting is blank.
        var resolvedTarget = Present(targetRow.GetValueOrDefault("DatabaseAyri")) ? S(targetRow, "SqlDatabaseName").Trim() : string.IsNullOrWhiteSpace(settings.SharedBusinessDatabase) ? system.Database : settings.SharedBusinessDatabase.Trim();
        // A mismatch with the catalog's database means the company definition changed after the
        // user chose the target.
        if (S(source, "SirketKodu") != menu.SirketNo || S(targetRow, "SirketKodu") != target.Code || !string.Equals(resolvedTarget, targetDatabase, StringComparison.OrdinalIgnoreCase))
            throw new BrivoVel.Application.CardRuleException("Şirket tanımı değişti. Şirketi yeniden seçip aktarım önizlemesini yenileyin.", 409);
        var type = BrivoVel.Application.InvoiceCompanyTransferRules.Type((int)N(h, "Turu"), input.Cross);
        // Type 3 becomes purchases only when the target's sales-return flag is set, and type 6
        // becomes sales only when its purchase-return flag is set. Every other type follows
        // InvoiceDocumentTypes.Sales.
        var targetKind = type == 3
            ? Present(targetRow.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun")) ? "purchases" : "sales"
            : type == 6 ? Present(targetRow.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun")) ? "sales" : "purchases"
            : BrivoVel.Application.InvoiceDocumentTypes.Sales(type) ? "sales" : "purchases";
        // The user needs add permission in the target program; targetAccess then scopes the
        // department, party and material checks below.
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, Program(targetKind))) throw new ErpAccessDeniedException();
        var targetAccess = await identities.CustomersAsync(menu.AktifKullanici, target.Code, ct, Program(targetKind));
        var sourceCustomer = (await Rows(c, t, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", (int)N(h, "CariId")), ("@company", menu.SirketNo))).SingleOrDefault();
        var sourceMaterials = await Rows(c, t, "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu=@type) ORDER BY MalzemeId", ct, ("@id", id), ("@type", (int)N(h, "Turu")));
        if (sourceMaterials.Any(m => N(m, "MalzemeId") <= 0)) throw new ErpAccessDeniedException();
        // Lot moves are picked up either through the lines' detail ids or through the LotHareketId
        // the lines carry.
        var sourceLotMoves = await Rows(c, t, "SELECT * FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE BelgeDetayId IN(SELECT ID FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu=@type) OR ID IN(SELECT LotHareketId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu=@type AND LotHareketId>0) ORDER BY ID", ct, ("@id", id), ("@type", (int)N(h, "Turu")));
        // Each line counts once. For example, take three lines: one has LotId 5, one shares
        // material and depot with a lot move, and one has neither. That gives 2.
        var lotLines = state.Lines.Count(l => N(l, "LotId") > 0 || N(l, "LotHareketId") > 0 || sourceLotMoves.Any(m => N(m, "MalzemeId") == N(l, "MalzemeId") && N(m, "DepoId") == N(l, "DepoId")));
        // RowId fills this list, and the list is hashed into the version.
        var mappings = new List<Dictionary<string, object?>>();
        // Muhasebelesti is reset so the copied document starts unposted in the target.
        var header = BrivoVel.Application.InvoiceCompanyTransferRules.Project(h, true);
        header["Turu"] = type; header["SirketKodu"] = target.Code; header["Muhasebelesti"] = false;
        // These RowId calls still run against the source database, because the switch comes later;
        // a reference whose row is gone becomes 0.
        header["PlasiyerId"] = await RowId("Plasiyer", "PlasiyerId", h.GetValueOrDefault("PlasiyerId"));
        header["AmbarId"] = await RowId("MalzemeAmbarlari", "ID", h.GetValueOrDefault("AmbarId"));
        // PersonelId is overwritten only when the row is found; otherwise the projected value
        // stays.
        var personelId = await RowId("Personel", "PersonelId", h.GetValueOrDefault("PersonelId")); if (personelId > 0) header["PersonelId"] = personelId;
        var projected = new List<Dictionary<string, object?>>();
        // This filter and order match the second line loop, which pairs each line with projected
        // by position.
        foreach (var line in state.Lines.Where(l => N(l, "Miktar") > 0m))
        {
            var copy = BrivoVel.Application.InvoiceCompanyTransferRules.Project(line, false);
            copy["PlasiyerId"] = await RowId("Plasiyer", "PlasiyerId", line.GetValueOrDefault("PlasiyerId"));
            copy["MasrafMerkeziId"] = await RowId("MasrafMerkezleri", "Id", line.GetValueOrDefault("MasrafMerkeziId"));
            projected.Add(copy);
        }
        // From here on, every query through c reads the target database within the same
        // transaction.
        await SetDatabase(targetDatabase);
        var targetRefs = new List<Dictionary<string, object?>>();
        var departments = await Rows(c, t, "SELECT * FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@code AND SirketKodu=@company", ct, ("@code", S(h, "BolumKodu")), ("@company", target.Code));
        // The target must hold exactly one department with the invoice's code, and a restricted
        // user must have that department.
        if (departments.Count != 1 || (!targetAccess.Unrestricted && !targetAccess.Departments.Contains(S(h, "BolumKodu")))) throw new ErpAccessDeniedException();
        targetRefs.AddRange(departments);
        Dictionary<string, object?>? target_party = null;
        if (input.Cross)
        {
            // In a cross transfer, the party in the target is the source company itself, found by
            // its VNo or else its TckNo. The queried column matches whichever value was used, and
            // if both are empty no party is sought.
            var tax = !string.IsNullOrEmpty(S(source, "VNo")) ? S(source, "VNo") : S(source, "TckNo");
            if (tax.Length > 0) target_party = (await Rows(c, t, "SELECT TOP(1) * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND " + (!string.IsNullOrEmpty(S(source, "VNo")) ? "VergiNo" : "TckNo") + "=@tax ORDER BY CariId", ct, ("@company", target.Code), ("@tax", tax))).SingleOrDefault();
        }
        else if (sourceCustomer is not null)
        {
            // Matches are ranked: same code first, then the "Akt-" prefixed code, then the same
            // tax number, then the same TckNo, with ties broken by lowest CariId. Empty tax and
            // TckNo values are excluded by the guards.
            target_party = (await Rows(c, t, "SELECT TOP(1) * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND (Kodu=@code OR Kodu=@prefix OR (@tax<>'' AND VergiNo=@tax) OR (@tc<>'' AND TckNo=@tc)) ORDER BY CASE WHEN Kodu=@code THEN 0 WHEN Kodu=@prefix THEN 1 WHEN VergiNo=@tax THEN 2 ELSE 3 END,CariId", ct, ("@company", target.Code), ("@code", S(sourceCustomer, "Kodu")), ("@prefix", "Akt-" + S(sourceCustomer, "Kodu")), ("@tax", S(sourceCustomer, "VergiNo")), ("@tc", S(sourceCustomer, "TckNo")))).SingleOrDefault();
        }
        if (target_party is not null)
        {
            // A matched party outside the user's scope, or of a hidden type for a restricted user,
            // refuses the transfer.
            if (!RecordInScope(targetAccess, target_party) || !targetAccess.Unrestricted && targetAccess.HiddenTypes.Contains((short)N(target_party, "Turu"))) throw new ErpAccessDeniedException();
            targetRefs.Add(target_party);
            header["CariId"] = (int)N(target_party, "CariId");
        }
        // The customer counts as missing only when one was needed: always in a cross transfer,
        // otherwise only when the source invoice had a customer.
        var missingCustomer = target_party is null && (input.Cross || N(h, "CariId") > 0);
        var missingMaterials = new List<string>();
        var index = 0;
        foreach (var line in state.Lines.Where(l => N(l, "Miktar") > 0m))
        {
            var targetLine = projected[index++];
            var copy = sourceMaterials.SingleOrDefault(m => N(m, "MalzemeId") == N(line, "MalzemeId"));
            Dictionary<string, object?>? match = null;
            if (copy is not null && !string.IsNullOrEmpty(S(copy, "Kodu")))
            {
                // Materials are ranked by exact code, "Akt-" prefixed code, Ozelkod1, manufacturer
                // code on the target row, and then the source's manufacturer code as a code, but
                // only when that code is not empty.
                match = (await Rows(c, t, "SELECT TOP(1) * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND (Kodu=@code OR Kodu=@prefix OR Ozelkod1=@code OR UreticiKodu=@code OR (@manufacturer<>'' AND Kodu=@manufacturer)) ORDER BY CASE WHEN Kodu=@code THEN 0 WHEN Kodu=@prefix THEN 1 WHEN Ozelkod1=@code THEN 2 WHEN UreticiKodu=@code THEN 3 ELSE 4 END,MalzemeId", ct, ("@company", target.Code), ("@code", S(copy,"Kodu")), ("@prefix","Akt-"+S(copy, "Kodu")), ("@manufacturer", S(copy, "UreticiKodu")))).SingleOrDefault();
            }
            if (match is not null)
            {
                if (!RecordInScope(targetAccess, match)) throw new ErpAccessDeniedException();
                targetLine["MalzemeId"] = (int)N(match, "MalzemeId");
                targetRefs.Add(match);
            }
            else if (N(line, "MalzemeId") > 0) missingMaterials.Add(copy is null ? $"#{N(line,"MalzemeId")}" : S(copy, "Kodu") + " · " + S(copy, "Adi"));
            // The line fields are copied from the header so the lines agree with the target
            // header's company, type, date, party and staff.
            targetLine["SirketKodu"] = target.Code; targetLine["BolumKodu"] = header.GetValueOrDefault("BolumKodu"); targetLine["Turu"] = type; targetLine["Tarih"] = header.GetValueOrDefault("Tarih"); targetLine["CariHesapId"] = header["CariId"]; targetLine["CariHesapSubeId"] = header["CariSubeId"]; targetLine["PersonelId"] = header.GetValueOrDefault("PersonelId");
            // Each non-zero reference on the line must exist in the target database, or the
            // transfer stops with 409.
            await EnsureTargetRow("Cariler", "CariId", (int)N(targetLine, "CariHesapId"));
            await EnsureTargetRow("Plasiyer", "PlasiyerId", (int)N(targetLine, "PlasiyerId"));
            await EnsureTargetRow("MasrafMerkezleri", "Id", (int)N(targetLine, "MasrafMerkeziId"));
            // Lot links are cleared in the copy; the source lot records are not touched.
            targetLine["LotId"] = 0; targetLine["LotHareketId"] = 0; targetLine["LotYeniOlustu"] = false;
        }
        // Header references that RowId turned to 0 are skipped; any other id must exist in the
        // target.
        foreach (var (table, idName, headerKey) in new[] { ("Plasiyer","PlasiyerId","PlasiyerId"),("MalzemeAmbarlari","ID","AmbarId"),("BankaHesaplari","ID","BankaId"),("Personel","PersonelId","PersonelId"),("SatisSozlesmeleri","Id","SozlesmeId"),("SatisSozlesmeDetaylari","Id","SozlesmeDetayId") }) await EnsureTargetRow(table, idName, (int)N(header, headerKey));
        // The project id comes from the first line with a positive quantity and is reused in the
        // customer movement.
        var project = state.Lines.FirstOrDefault(l => N(l, "Miktar") > 0)?.GetValueOrDefault("ProjeId");
        // This uses the same condition as the customer movement write, so the project is checked
        // only when it will be written.
        if (N(header, "CariId") > 0 && N(header, "Durumu") == 0) await EnsureTargetRow("ProjeKodlari", "Id", project == null ? 0 : Convert.ToInt32(project));
        // Same-numbered documents are matched null-safely. They are only counted and reported, and
        // do not block the save.
        var duplicate = await Rows(c, t, "SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND (No=@number OR (No IS NULL AND @number IS NULL)) ORDER BY BelgeId", ct, ("@company", target.Code), ("@type", type), ("@number", header.GetValueOrDefault("No")));
        // Putting the user, both companies and the cross flag into the hash stops a version from
        // being reused for a different transfer.
        var access = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{target.Id}:{input.Cross}";
        // Any change in the rows read, the lookups, the matches or the projected rows changes this
        // hash. The anonymous object fixes the field order of the serialization.
        var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { access, sourceDatabase, targetDatabase, companies, targetKind, state.Version, sourceMaterials, sourceCustomer, sourceLotMoves, lotLines, mappings, targetRefs, duplicate, header, projected })));
        if (!save)
        {
            // The preview writes nothing; committing ends the transaction and releases its locks.
            await t.CommitAsync(ct);
            return new { version, documentNo = S(header, "No"), target = new { id = target.Id, code = target.Code, name = target.Name }, type, missingCustomer, missingMaterials, lotLines, sameCompany = target.Id == menu.AktifSirket.Id, duplicate = duplicate.Count, lines = projected.Count };
        }
        // A save must echo the preview's version, so data that changed in between forces a new
        // preview.
        if (!input.Confirmed || input.Version != version) throw new BrivoVel.Application.CardRuleException("Kaynak, hedef veya eşlemeler değişti. Aktarım önizlemesini yenileyin.", 409);
        // A missing customer, unmatched materials and a same-company transfer each need their own
        // confirmation flag.
        if (missingCustomer && !input.AllowMissingCustomer || missingMaterials.Count > 0 && !input.AllowMissingMaterials || target.Id == menu.AktifSirket.Id && !input.SameCompanyConfirmed) throw new BrivoVel.Application.CardRuleException("Eksik eşlemeler veya aynı şirket aktarımı için ayrı onay gerekir.", 409);
        if (lotLines > 0 && !input.AllowWithoutLots) throw new BrivoVel.Application.CardRuleException($"Lot bağlantılı {lotLines} kalem var. Hedefe lot bağlantısı olmadan aktarım için ayrı onay gerekir; kaynak lotlar korunur.", 409);
        // The date is needed for the customer movement below.
        if (header.GetValueOrDefault("Tarih") is not DateTime date) throw new ArgumentException("Aktarım tarihi geçersiz.");
        // Names get the " · Web App" suffix after hashing, so it does not affect the version, and
        // a name that already contains it is left as is.
        foreach (var row in projected.Prepend(header))
            foreach (var field in new[] { "EkleyenKullaniciAdiSoyadi", "DuzeltenKullaniciAdiSoyadi" })
            {
                var value = S(row, field);
                if (value.Length > 0 && !value.Contains("Web App", StringComparison.Ordinal)) row[field] = value + " · Web App";
            }
        // Id 0 asks for a new row, and the returned id links the details and the movement.
        var newId = await WriteSourceEntity(c, t, "Belgeler", "BelgeId", 0, header, ct);
        foreach (var detail in projected)
        {
            detail["BelgeId"] = newId;
            await WriteSourceEntity(c, t, "BelgeDetaylari", "ID", 0, detail, ct);
        }
        if (N(header, "CariId") > 0 && N(header, "Durumu") == 0)
        {
            // For example, GenelToplam 1180 and IhracKayitliKdv 180 give 1000. If either value is
            // null, the amount is null.
            var dpi = header.GetValueOrDefault("GenelToplam") is null || header.GetValueOrDefault("IhracKayitliKdv") is null ? (object?)null : N(header, "GenelToplam") - N(header, "IhracKayitliKdv");
            // Types 6 to 9 post as a debit with GirisCikisKodu -1; all others post as a credit
            // with 1.
            var due = type is >= 6 and <= 9;
            // The movement type is 20 plus the document type, so type 3 gives 23.
            await WriteSourceEntity(c, t, "CariHareketleri", "ID", 0, new Dictionary<string, object?> { ["Aciklama"] = header.GetValueOrDefault("Aciklama"), ["DovizTutar"] = header.GetValueOrDefault("DovizGenelToplam"), ["BolumKodu"] = header.GetValueOrDefault("BolumKodu"), ["CariId"] = header["CariId"], ["HareketBelgeId"] = newId, ["HareketModul"] = 3, ["SirketKodu"] = target.Code, ["Turu"] = 20 + type, ["Tutar"] = dpi, ["Tarih"] = date, ["No"] = header.GetValueOrDefault("No"), ["DovizKuru"] = header.GetValueOrDefault("DovizKuru"), ["DovizTuru"] = header.GetValueOrDefault("DovizTuru"), ["Vade"] = header.GetValueOrDefault("Vade"), ["PlasiyerId"] = header.GetValueOrDefault("PlasiyerId"), ["BelgeOzelKodu"] = header.GetValueOrDefault("Ozelkod"), ["BelgeNo"] = header.GetValueOrDefault("No"), ["AmbarId"] = header.GetValueOrDefault("AmbarId"), ["GirisCikisKodu"] = due ? -1 : 1, ["Borc"] = due ? dpi : 0m, ["Alacak"] = due ? 0m : dpi, ["AcikTutar"] = dpi, ["ProjeId"] = project, ["GizliBelge"] = header.GetValueOrDefault("GizliBelge"), ["KayitTarihi"] = DateTime.Now, ["KaydedenKullanici"] = menu.AktifKullanici.DisplayName + " · Web App" }, ct);
        }
        var lotAudit = $" · Lot bağlantısız aktarım onayı: {input.AllowWithoutLots} · Lot bağlantılı kaynak kalem: {lotLines}";
        // This log row is written while the connection still points at the target database and
        // refers to the new document.
        await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, target.Code, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, 3, 0, newId, $"Şirketler arası fatura aktarımı · Kaynak {menu.SirketNo} #{id} · Çapraz: {input.Cross} · Carisiz onayı: {input.AllowMissingCustomer} · Eşleşmeyen malzeme: {missingMaterials.Count}" + lotAudit, true, ct);
        // Switching back makes the second log land in the source database and refer to the source
        // invoice.
        await SetDatabase(sourceDatabase);
        await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, 3, 0, id, $"Fatura aktarıldı · Hedef {target.Code} #{newId}" + lotAudit, false, ct);
        // One commit covers the target inserts and both log rows.
        await t.CommitAsync(ct);
        return new { ok = true, id = newId, companyId = target.Id };
        // A source reference is kept only while its row exists in the source database; the
        // lookup is recorded in mappings so that a changed reference changes the version.
        async Task<int> RowId(string table, string idName, object? value)
        {
            // Null and DBNull both count as no reference.
            var rowId = value is null or DBNull ? 0 : Convert.ToInt32(value);
            if (rowId <= 0) return 0;
            var found = (await Rows(c, t, $"SELECT * FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE {idName}=@id", ct, ("@id", rowId))).SingleOrDefault();
            mappings.Add(new Dictionary<string, object?> { ["Table"] = table, ["Id"] = rowId, ["Found"] = found is not null });
            return found is null ? 0 : rowId;
        }
        // A reference written into the target must name a row the target database holds.
        async Task EnsureTargetRow(string table, string idName, int rowId)
        {
            // Zero or a negative id means no reference, so nothing is checked.
            if (rowId <= 0) return;
            var found = (await Rows(c, t, $"SELECT * FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE {idName}=@id", ct, ("@id", rowId))).SingleOrDefault()
                ?? throw new BrivoVel.Application.CardRuleException($"Hedef şirkette {table} #{rowId} kaydı bulunamadı; aktarım yapılmadı.", 409);
            targetRefs.Add(found);
        }
        // This changes the database for every later command on c, while the same transaction
        // continues.
        Task SetDatabase(string database) => c.ChangeDatabaseAsync(database, ct);
    }
}
