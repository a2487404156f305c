/*
 * Builds a preview plan for importing invoice lines from uploaded files or pasted text, and
 * creates missing customer or material cards with default field values. FileInvoicePlanFor parses
 * each source and applies the caller's row edits, reordering and serial/lot selections. It then
 * resolves every row against ERP cards inside the given transaction and splits the rows into
 * invoice groups. Every database row it reads is collected as proof and hashed together with the
 * result, so the plan's hash changes whenever the underlying data changes. FileInvoiceNewCard
 * checks access on the card values before inserting them, then reads the stored card back.
 */
namespace BrivoVel.Server;

using System.Globalization;
using BrivoVel.Application;

internal sealed partial class OrderImportService
{
    private async Task<FileInvoicePlan> FileInvoicePlanFor(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, string mode, FileInvoiceCommand input, CancellationToken ct)
    {
        var user = await Demand(mode, "Oku", ct);
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, OrderImportRules.Program(mode));
        // An empty department is rejected even for unrestricted users; a restricted user may only
        // use a department listed in their access.
        if (string.IsNullOrWhiteSpace(input.Options.Department) || !access.Unrestricted && !access.Departments.Contains(input.Options.Department)) throw new ErpAccessDeniedException();
        var parsed = new List<FileInvoiceRow>(); var diagnostics = new List<string>();
        // Without uploaded files, the pasted text is treated as a single file named "Pano".
        var files = input.Files is { Length: > 0 } ? input.Files : [new OrderImportFile("Pano", input.Text)];
        foreach (var (file, index) in files.Select((f, i) => (f, i)))
        {
            var result = mode == "vp" ? FileInvoiceImportRules.Vp(file.Content, Today) : FileInvoiceImportRules.Pansis(file.Content, Today);
            diagnostics.AddRange(result.Diagnostics.Select(d => $"{file.Name}: {d}"));
            // Offsets row numbers by the highest number so far, so they stay unique across files.
            // For example, if file 0 ends at row 7, file 1's row 1 becomes 8. Groups get the file
            // index as a prefix, so equal invoice keys in different files never merge.
            var offset = parsed.Count == 0 ? 0 : parsed.Max(r => r.Row);
            parsed.AddRange(result.Rows.Select(r => r with { Row = offset + r.Row, Group = $"{index}:{r.Group}" }));
        }
        if (parsed.Count > 10000) throw new ArgumentException("En fazla 10.000 kalem aktarılabilir.");
        if (input.Edits is not null)
        {
            // Each edit must target a distinct row; null edits, duplicate rows or more than 10,000
            // edits reject the whole request.
            if (input.Edits.Length > 10000 || input.Edits.Any(e => e is null) || input.Edits.Select(e => e.Row).Distinct().Count() != input.Edits.Length) throw new ArgumentException("Fatura satır düzenlemesi geçersiz.");
            foreach (var edit in input.Edits)
            {
                var index = parsed.FindIndex(r => r.Row == edit.Row); if (index < 0 || edit.Date.Year < 1900 || edit.DueDate.Year < 1900 || edit.Discounts is not { Length: 6 } || new[] { edit.Number, edit.DocumentNumber, edit.CustomerCode, edit.CustomerName, edit.SalespersonCode, edit.WarehouseCode, edit.MaterialCode, edit.MaterialName, edit.Unit }.Any(v => v is null || v.Length > 1000)) throw new ArgumentException("Fatura satır alanlarını kontrol edin.");
                // The edited row replaces the parsed one entirely. Its group keeps the original
                // file prefix but takes the edited invoice number, so changing a number can move
                // the row into another invoice.
                parsed[index] = edit with { Group = parsed[index].Group.Split(':')[0] + ":" + edit.Number };
            }
        }
        if (input.RowOrder is not null)
        {
            // Ids must be unique and exist among the parsed rows. Rows not listed are dropped from
            // the plan.
            if (input.RowOrder.Distinct().Count() != input.RowOrder.Length || input.RowOrder.Any(id => !parsed.Any(r => r.Row == id))) throw new ArgumentException("Fatura satır sırası geçersiz.");
            var byId = parsed.ToDictionary(r => r.Row);
            parsed = input.RowOrder.Select(id => byId[id]).ToList();
        }
        // A lot selection is allowed only with exactly one serial id and a positive lot id.
        if (input.Selections is not null && (input.Selections.Length > 10000 || input.Selections.Any(s => s.SerialIds is not null && (s.SerialIds.Any(id => id <= 0) || s.SerialIds.Distinct().Count() != s.SerialIds.Length || s.Lot is not null && (s.SerialIds.Length != 1 || s.Lot.LotId <= 0))) || input.Selections.Select(x => x.Row).Distinct().Count() != input.Selections.Length)) throw new ArgumentException("Seri/lot satır seçimi geçersiz.");
        var proof = new List<object>(); var lines = new List<FileInvoiceResolved>();
        foreach (var row in parsed)
        {
            var customer = await FileInvoiceMatch(c, t, "Cariler", "Kodu", row.CustomerCode, input.Options.Mapping, true, ct); int branch = 0;
            // If no customer card matches, the code is looked up as a customer branch, taking the
            // lowest CariSubeId. The branch row is kept as proof, and its parent customer becomes
            // the customer.
            if (customer is null) { var branches = await Read(c, t, "SELECT TOP(1) * FROM dbo.CariSube WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariSubeId", ct, ("@company", menu.SirketNo), ("@code", row.CustomerCode)); if (branches.Count > 0) { branch = Int(branches[0], "CariSubeId"); proof.Add(branches[0]); customer = (await Read(c, t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id", ct, ("@company", menu.SirketNo), ("@id", Int(branches[0], "CariId")))).SingleOrDefault(); } }
            if (customer is not null && !Allowed(customer, access, true)) throw new ErpAccessDeniedException();
            var material = await FileInvoiceMatch(c, t, "Malzemeler", "Kodu", row.MaterialCode, input.Options.Mapping, customer is null, ct); if (material is not null && !Allowed(material, access, false)) throw new ErpAccessDeniedException();
            var salesperson = await FileInvoiceMatch(c, t, "Plasiyer", "Kodu", row.SalespersonCode, input.Options.Mapping, true, ct); if (salesperson is not null && !Allowed(salesperson, access, false)) throw new ErpAccessDeniedException();
            // In vp mode the warehouse is matched from the row's code. Otherwise the warehouse id
            // comes from the options, using the return warehouse when Type is 3.
            var warehouse = mode == "vp" ? await FileInvoiceMatch(c, t, "MalzemeAmbarlari", "AmbarKodu", row.WarehouseCode, input.Options.Mapping, customer is null, ct) : (await Read(c, t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", ct, ("@company", menu.SirketNo), ("@id", input.Options.Type == 3 ? input.Options.ReturnWarehouseId : input.Options.WarehouseId))).SingleOrDefault();
            // A missing warehouse aborts the whole plan with status 409, not just this row.
            if (warehouse is null) throw new CardRuleException("ERP ambarı bulunamadı: " + row.WarehouseCode, 409);
            var serialLabels = new List<string>(); var lotLabel = ""; var selection = input.Selections?.SingleOrDefault(s => s.Row == row.Row);
            if (selection is not null)
            {
                DocumentLotRules.Validate(selection.Lot);
                // Serials need a serial-tracked material and a lot needs a lot-tracked material;
                // any selection on a row without a matched material is rejected.
                if (material is null || (material.GetValueOrDefault("TeknikServisTakipli") is not true && selection.SerialIds is { Length: > 0 }) || (material.GetValueOrDefault("LotTakibi") is not true && selection.Lot is not null)) throw new ArgumentException("Seri/lot seçimi güncel malzemeyle uyuşmuyor.");
                foreach (var serial in selection.SerialIds ?? [])
                { var rows = await Read(c, t, "SELECT * FROM dbo.TeknikServisMalzemeler WITH(HOLDLOCK) WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company", ct, ("@id", serial), ("@material", Int(material, "MalzemeId")), ("@company", menu.SirketNo)); var item = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException(); serialLabels.Add(Text(item, "SeriNo") + " · " + Text(item, "Adi")); proof.Add(item); proof.Add(await new DocumentSerialStore(c, t, settings.CommandTimeoutSeconds, menu.SirketNo).Balance(serial, Text(warehouse, "AmbarKodu"), ct)); }
                if (selection.Lot?.LotId is > 0) { var lot = await LotStore.DocumentCard(c, t, selection.Lot.LotId, menu.SirketNo, settings.CommandTimeoutSeconds, ct); if (lot is null || Int(lot, "MalzemeID") != Int(material!, "MalzemeId")) throw new ErpAccessDeniedException(); lotLabel = Text(lot, "LOTNO"); proof.Add(lot); }
            }
            proof.Add(new { customer, material, salesperson, warehouse });
            // The status is picked in order. A missing customer without CreateCustomers gives
            // "Cari bulunamadı". Next, a missing material without CreateMaterials gives "Malzeme
            // atlandı" in vp mode, else "Malzeme bulunamadı". Any remaining missing card gives
            // "Kart açılacak", otherwise "Yeni".
            lines.Add(new FileInvoiceResolved(row, customer, branch, material, salesperson == null ? 0 : Int(salesperson, "PlasiyerId"), Int(warehouse, "ID"), customer is null && !input.Options.CreateCustomers ? "Cari bulunamadı" : material is null && !input.Options.CreateMaterials ? mode == "vp" ? "Malzeme atlandı" : "Malzeme bulunamadı" : customer is null || material is null ? "Kart açılacak" : "Yeni", serialLabels.ToArray(), lotLabel));
        }
        var groups = new List<FileInvoiceGroup>(); var current = new List<FileInvoiceResolved>(); Task Flush(bool last) => FlushInvoiceGroup(current, groups, proof, mode, input, c, t, last, ct);
        // Only adjacent lines with the same group form one invoice, so reordering can split a
        // group into separate invoices.
        foreach (var line in lines) { if (current.Count > 0 && current[^1].Source.Group != line.Source.Group) await Flush(false); current.Add(line); }
        // Only this final flush matches an existing document by date and number.
        await Flush(true);
        // The hash covers scope, mode, resolved lines, groups, every proof row and the access set,
        // so the plan can be compared against a later recomputation.
        return new FileInvoicePlan([.. lines], [.. groups], [.. diagnostics], Hash(new { Scope, mode, lines, groups, proof, access }));
    }
    /// <summary>
    /// Builds a minimal active card for a row's customer or material code and name. It inserts the
    /// card under the user's identity and returns the stored row read back by its new id.
    /// </summary>
    private async Task<Dictionary<string, object?>> FileInvoiceNewCard(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, bool customer, FileInvoiceRow source, ErpIdentity user, CustomerAccess access, CancellationToken ct)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["SirketKodu"] = menu.SirketNo, ["Turu"] = 0, ["Kodu"] = customer ? source.CustomerCode : source.MaterialCode, ["Adi"] = customer ? source.CustomerName : source.MaterialName, ["Aktif"] = true };
        // Customer text fields are set to empty strings and coordinates to zero. Ozelkod1 repeats
        // the customer code.
        if (customer) { foreach (var item in "Adres,AltGrupKodu,CepTel,EfaturaGbEtiketi,EfaturaPkEtiketi,Email,Facebook,Fax,GrupKodu,Il,Ilce,IlceKodu,IlKodu,Latide,Longutude,Not1,Not2,Ozelkod2".Split(',')) values[item] = ""; values["Ilgili"] = "Vp Aktarım  Oto Eklenen"; values["Efatura"] = false; values["DevirId"] = 0; values["KonumLatitude"] = decimal.Zero; values["KonumLongitude"] = decimal.Zero; values["Ozelkod1"] = source.CustomerCode; }
        else { values["Kdv"] = source.Vat; values["AlisKdv"] = source.Vat; values["Brm1"] = source.Unit; values["Brm2"] = ""; values["AltKategorikodu"] = ""; values["Ozelkod1"] = "Vp Excel Aktarım"; for (var i = 1; i <= 3; i++) { foreach (var item in new[] { "BrutKg", "NetKg", "Hacim" }) values["Brm" + i + item] = decimal.Zero; if (i > 1) values["Brm" + i + "Carpan"] = decimal.One; } }
        // Access is checked on the new values before insert, so a user cannot create a card
        // outside their permitted scope.
        if (!Allowed(values, access, customer)) throw new ErpAccessDeniedException();
        var table = customer ? "Cariler" : "Malzemeler"; var key = customer ? "CariId" : "MalzemeId";
        var id = await ErpImportedCardStore.Insert(c, t, table, key, values, menu.SirketNo, user.Id, user.UserName, settings.CommandTimeoutSeconds, ct);
        // Table and key come only from the two fixed choices above; Single expects exactly one
        // stored row for the new id.
        var rows = await Read(c, t, $"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo)); return rows.Single();
    }
}
