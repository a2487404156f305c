namespace BrivoVel.Server;

using System.Globalization;
using BrivoVel.Application;

internal sealed partial class OrderImportService
{
    /// <summary>
    /// Builds the invoice plan inside the caller's transaction and inserts documents and cards as
    /// it goes. The HOLDLOCK reads keep every matched row locked until the transaction ends, so the
    /// rows hashed into the fingerprint cannot change underneath it.
    /// </summary>
    private async Task<FileInvoicePlan> FileInvoicePlanFor(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, string mode, FileInvoiceCommand input, CancellationToken ct)
    {
        var user = await Demand(mode, "Oku", ct);
        var access = await andh.CustomersAsync(user, andg.SirketNo, ct, OrderImportRules.Program(mode));
        // A department is always required, and a restricted user must hold rights to it.
        if (string.IsNullOrWhiteSpace(input.Options.Department) || !access.Unrestricted && !access.Departments.Contains(input.Options.Department)) throw new ErpAccessDeniedException();
        var parsed = new List<FileInvoiceRow>(); var diagnostics = new List<string>();
        // With no uploaded files, the pasted text is parsed as one file named "Pano".
        var files = input.Files is { Length: > 0 } ? input.Files : [new OrderImportFile("Pano", input.Text)];
        foreach (var (file, index) in files.Select((f, i) => (f, i)))
        {
            var result = mode == "vp" ? FileInvoiceImportRules.Vp(file.Content, Today) : FileInvoiceImportRules.Pansis(file.Content, Today);
            diagnostics.AddRange(result.Diagnostics.Select(d => $"{file.Name}: {d}"));
            // Rows from later files are shifted past the highest row id so far, so ids stay unique
            // across files. For example, if file 0 has rows 1–5, row 1 of file 1 becomes 6.
            var offset = parsed.Count == 0 ? 0 : parsed.Max(r => r.Row);
            // The file index prefix keeps equal group keys from different files in separate
            // documents.
            parsed.AddRange(result.Rows.Select(r => r with { Row = offset + r.Row, Group = $"{index}:{r.Group}" }));
        }
        // The limit applies to the merged total of all files, not to each file.
        if (parsed.Count > 10000) throw new ArgumentException("En fazla 10.000 kalem aktarılabilir.");
        if (input.Edits is not null)
        {
            if (input.Edits.Length > 10000 || input.Edits.Any(e => e is null) || input.Edits.Select(e => e.Row).Distinct().Count() != input.Edits.Length) throw new ArgumentException("Fatura satır düzenlemesi geçersiz.");
            foreach (var edit in input.Edits)
            {
                // Exactly six discounts are required because the price note reads Discount[0]
                // through Discount[5].
                var index = parsed.FindIndex(r => r.Row == edit.Row); if (index < 0 || edit.Date.Year < 1900 || edit.DueDate.Year < 1900 || edit.Discounts is not { Length: 6 } || new[] { edit.Number, edit.DocumentNumber, edit.CustomerCode, edit.CustomerName, edit.SalespersonCode, edit.WarehouseCode, edit.MaterialCode, edit.MaterialName, edit.Unit }.Any(v => v is null || v.Length > 1000)) throw new ArgumentException("Fatura satır alanlarını kontrol edin.");
                // The edited row keeps its file prefix but is regrouped by its edited Number, so
                // changing Number moves it to another document of the same file.
                parsed[index] = edit with { Group = parsed[index].Group.Split(':')[0] + ":" + edit.Number };
            }
        }
        if (input.RowOrder is not null)
        {
            // Ids must be distinct and must exist. Rows left out of RowOrder are dropped from the
            // plan.
            if (input.RowOrder.Distinct().Count() != input.RowOrder.Length || input.RowOrder.Any(id => !parsed.Any(r => r.Row == id))) throw new ArgumentException("Fatura satır sırası geçersiz.");
            var byId = parsed.ToDictionary(r => r.Row);
            parsed = input.RowOrder.Select(id => byId[id]).ToList();
        }
        // Serial ids must be positive and unique. A lot combined with serials needs exactly one
        // serial and an existing lot. Each row may have at most one selection.
        if (input.Selections is not null && (input.Selections.Length > 10000 || input.Selections.Any(s => s.SerialIds is not null && (s.SerialIds.Any(id => id <= 0) || s.SerialIds.Distinct().Count() != s.SerialIds.Length || s.Lot is not null && (s.SerialIds.Length != 1 || s.Lot.CreatedNew))) || input.Selections.Select(x => x.Row).Distinct().Count() != input.Selections.Length)) throw new ArgumentException("Seri/lot satır seçimi geçersiz.");
        var proof = new List<object>(); var lines = new List<FileInvoiceResolved>();
        foreach (var row in parsed)
        {
            var customer = await FileInvoiceMatch(c, t, "Cariler", "Kodu", row.CustomerCode, input.Options.Mapping, true, ct); int branch = 0;
            // When no customer matches, the code is tried as a branch code, and the branch's
            // customer and branch id are used.
            if (customer is null) { var branches = await Read(c, t, "SELECT TOP(1) * FROM dbo.CariSube WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariSubeId", ct, ("@company", andg.SirketNo), ("@code", row.CustomerCode)); if (branches.Count > 0) { branch = Int(branches[0], "CariSubeId"); proof.Add(branches[0]); customer = (await Read(c, t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id", ct, ("@company", andg.SirketNo), ("@id", Int(branches[0], "CariId")))).SingleOrDefault(); } }
            if (customer is not null && !Allowed(customer, access, true)) throw new ErpAccessDeniedException();
            var material = await FileInvoiceMatch(c, t, "Malzemeler", "Kodu", row.MaterialCode, input.Options.Mapping, customer is null, ct); if (material is not null && !Allowed(material, access, false)) throw new ErpAccessDeniedException();
            var salesperson = await FileInvoiceMatch(c, t, "Plasiyer", "Kodu", row.SalespersonCode, input.Options.Mapping, true, ct); if (salesperson is not null && !Allowed(salesperson, access, false)) throw new ErpAccessDeniedException();
            // vp matches the warehouse from the row. Other modes use the option warehouse, or the
            // return warehouse when Type is 3.
            var warehouse = mode == "vp" ? await FileInvoiceMatch(c, t, "MalzemeAmbarlari", "AmbarKodu", row.WarehouseCode, input.Options.Mapping, customer is null, ct) : (await Read(c, t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", ct, ("@company", andg.SirketNo), ("@id", input.Options.Type == 3 ? input.Options.ReturnWarehouseId : input.Options.WarehouseId))).SingleOrDefault();
            // A missing warehouse aborts the whole plan with 409.
            if (warehouse is null) throw new CardRuleException("ERP ambarı bulunamadı: " + row.WarehouseCode, 409);
            var serialLabels = new List<string>(); var lotLabel = ""; var selection = input.Selections?.SingleOrDefault(s => s.Row == row.Row);
            if (selection is not null)
            {
                DocumentLotRules.Validate(selection.Lot);
                // The selection must still fit the material's current tracking flags. Serials need
                // TeknikServisTakipli and a lot needs LotTakibi.
                if (material is null || (material.GetValueOrDefault("TeknikServisTakipli") is not true && selection.SerialIds is { Length: > 0 }) || (material.GetValueOrDefault("LotTakibi") is not true && selection.Lot is not null)) throw new ArgumentException("Seri/lot seçimi güncel malzemeyle uyuşmuyor.");
                foreach (var serial in selection.SerialIds ?? [])
                { var rows = await Read(c, t, "SELECT * FROM dbo.TeknikServisMalzemeler WITH(HOLDLOCK) WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company", ct, ("@id", serial), ("@material", Int(material, "MalzemeId")), ("@company", andg.SirketNo)); var item = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException(); serialLabels.Add(Text(item, "SeriNo") + " · " + Text(item, "Adi")); proof.Add(item); proof.Add(await new DocumentSerialStore(c, t, andi.CommandTimeoutSeconds, andg.SirketNo).Balance(serial, Text(warehouse, "AmbarKodu"), ct)); }
                // The lot must belong to the same material as the row.
                if (selection.Lot?.LotId is > 0) { var lot = await LotStore.DocumentCard(c, t, selection.Lot.LotId, andg.SirketNo, andi.CommandTimeoutSeconds, ct); if (lot is null || Int(lot, "MalzemeID") != Int(material!, "MalzemeId")) throw new ErpAccessDeniedException(); lotLabel = Text(lot, "LOTNO"); proof.Add(lot); }
            }
            proof.Add(new { customer, material, salesperson, warehouse });
            // Status precedence is: missing customer without creation, then missing material
            // without creation, then card to be created, otherwise new.
            lines.Add(new FileInvoiceResolved(row, customer, branch, material, salesperson == null ? 0 : Int(salesperson, "PlasiyerId"), Int(warehouse, "ID"), customer is null && !input.Options.CreateCustomers ? "Cari bulunamadı" : material is null && !input.Options.CreateMaterials ? mode == "vp" ? "Malzeme atlandı" : "Malzeme bulunamadı" : customer is null || material is null ? "Kart açılacak" : "Yeni", serialLabels.ToArray(), lotLabel));
        }
        var groups = new List<FileInvoiceGroup>(); var current = new List<FileInvoiceResolved>(); async Task Flush(bool last)
        {
            if (current.Count == 0) return;
            var a = current[0];
            // A cash document is only a single-line vp group with one of these customer codes,
            // type 0 or 1, and this exact description.
            var cash = current.Count == 1 && mode == "vp" && a.Source.CustomerCode is "200" or "311" or "1220" or "12200" && input.Options.Type is 0 or 1 && input.Options.DocumentDescription == "VP Excel toplu";
            // In vp, a missing customer with creation off falls back to a cash document instead of
            // failing.
            if (!cash) { int customer = 0, material; if (a.Customer is not null) customer = Int(a.Customer, "CariId"); else if (input.Options.CreateCustomers) customer = Int(await FileInvoiceNewCard(c, t, true, a.Source, user, access, ct), "CariId"); else if (mode == "vp") cash = true; else throw new CardRuleException("ERP cari bulunamadı: " + a.Source.CustomerCode, 409); if (!cash) { if (a.Material is not null) material = Int(a.Material, "MalzemeId"); else if (input.Options.CreateMaterials) material = Int(await FileInvoiceNewCard(c, t, false, a.Source, user, access, ct), "MalzemeId"); else throw new CardRuleException("ERP malzemesi bulunamadı: " + a.Source.MaterialCode, 409); groups.Add(new(current.ToArray(), customer, material, input.Options.Type, input.Options.Type == 3 ? input.Options.ReturnWarehouseId : input.Options.WarehouseId)); } }
            // The department is quoted with doubled apostrophes because it is placed into header
            // text as a literal.
            var values = new Dictionary<string, object?> { ["SirketKodu"] = andg.SirketNo, ["CariTipi"] = mode == "vp" ? 0 : input.Options.CurrentType, ["StokIslemleri"] = cash || !input.Options.CreateMaterials ? input.Options.Type : input.Options.Type == 3 ? 6 : 4, ["DurumType"] = 0, ["PlasiyerId"] = a.SalespersonId }; if (cash) values["CariAdi"] = input.Options.CashName.Trim(); var update = mode == "vp" ? FileInvoiceRules.VpHeaderUpdate(last, input.Options.CashName) : FileInvoiceRules.HeaderUpdate(last, cash); if (mode == "pansis") values["CariAdi"] = ""; update.ToList().ForEach(j => values[j.Key] = j.Value is string s ? s.Replace("@branch", a.BranchId.ToString()).Replace("@salesperson", a.SalespersonId.ToString()).Replace("@department", "'" + input.Options.Department.Replace("'", "''") + "'") : j.Value);
            // The counterparty row must exist. Cash documents use CashAccountId, vp uses the row's
            // branch, and other modes use the customer.
            var cs = await Read(c, t, mode == "vp" ? "SELECT * FROM dbo.CariSube WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariSubeId=@id" : "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id", ct, ("@company", andg.SirketNo), ("@id", cash ? input.Options.CashAccountId : mode == "vp" ? a.Source.BranchId : Int(a.Customer!, "CariId"))); proof.Add(cs.SingleOrDefault() ?? throw new ErpAccessDeniedException());
            // The total serial count must be zero or equal to the group's line count, and serials
            // are accepted only in the final group.
            var selectedSerialCount = current.Sum(line => line.SerialLabels.Length); if (selectedSerialCount != 0 && selectedSerialCount != current.Count) throw new ArgumentException("Seri/lot seçilen satır siparişten ayrı kalamaz."); if (selectedSerialCount != 0 && !last) throw new ArgumentException("Seri/lot seçimi faturayı bölemez.");
            // Non-final groups get a leading zero-amount piece. The final group needs a positive
            // average line total to scale amounts.
            var lines = current.Select(line => (piece: line, total: line.Source.Lines.Sum(x => x.Quantity * x.Unit))).ToList(); decimal lastTotal = 0; var pieces = new List<Dictionary<string, object?>>(); if (last) { var totals = lines.Where(x => x.total > 0).Select(x => x.total).ToArray(); lastTotal = totals.Length == 0 ? 0 : totals.Average(); if (lastTotal <= 0) throw new ArgumentException("Fatura son sipariş pulluğu hesaplanamadı."); } else { var part = new Dictionary<string, object?>(); part["Sira"] = last ? 28 : 0; part["Miktar"] = decimal.Zero; part["Tutar"] = decimal.Zero; part["TutarDoviz"] = decimal.Zero; part["KdvOrani"] = decimal.Zero; part["KdvTutari"] = decimal.Zero; part["KdvTutariDoviz"] = decimal.Zero; part["TeslimTarihi"] = a.Source.DueDate.Date; if (!cash) { part["StokKodu"] = Text(a.Material!, "Kodu"); part["StokAdi"] = Text(a.Material!, "Adi"); } part["MalzemeBirimId"] = 0; part["MalzemeBirimi"] = ""; part["MalzemeBirimtuta"] = decimal.One; part["MalzemeBirimkatsayi"] = decimal.One; part["Not"] = "Toplu sevk siparişi " + a.Source.DocumentNumber + " tarih: " + a.Source.Date.Date.ToString("d", new CultureInfo("tr-TR")) + " tutar: 0,00"; pieces.Add(part); }
            // For the final group, amount = round(total / average × ΣNetAmount, 2). With totals
            // 100 and 300, the average is 200; with ΣNetAmount 500 this gives 250 and 750. VAT at
            // 20% on 250 is 50.
            foreach (var line in lines) { var amount = last ? Math.Round(line.total / lastTotal * lines.Sum(x => x.piece.Source.NetAmount), 2) : line.total; var part = new Dictionary<string, object?>(); part["Sira"] = (last ? 28 : 0) + line.piece.Source.Row; part["Miktar"] = line.piece.Source.Lines.Sum(x => x.Quantity); part["Tutar"] = amount; part["TutarDoviz"] = amount; part["KdvOrani"] = line.piece.Source.VatRate; part["KdvTutari"] = Math.Round(amount * line.piece.Source.VatRate / 100, 2); part["KdvTutariDoviz"] = part["KdvTutari"]; part["TeslimTarihi"] = line.piece.Source.DueDate.Date; if (!cash) { part["StokKodu"] = Text(line.piece.Material!, "Kodu"); part["StokAdi"] = Text(line.piece.Material!, "Adi"); } part["MalzemeBirimId"] = 0; part["MalzemeBirimi"] = ""; part["MalzemeBirimtuta"] = decimal.One; part["MalzemeBirimkatsayi"] = decimal.One; part["Not"] = cash ? input.Options.DocumentDescription.Trim() : last ? "Toplu sevk siparişi " + line.piece.Source.DocumentNumber + " tarih: " + line.piece.Source.Date.Date.ToString("d", new CultureInfo("tr-TR")) + " tutar: " + line.piece.Source.TotalAmount.ToString("n2", new CultureInfo("tr-TR")) : mode == "pansis" ? "Malzeme Transferi" + (input.Options.Type == 3 ? " İade Siparişi " : "") + " :" + a.Warehouse + " => " + line.piece.Warehouse : line.piece.Source.SelectedWarehouse.Length > 3 && line.piece.Source.SelectedWarehouse[3] == '1' ? " Sipariş" : "Fiyat:" + FileInvoice.ParseTurkish(line.piece.Source.Lines[0].Price).ToString("N2")+"  İskontolu Fiyat: "+FileInvoice.ParseTurkish(line.piece.Source.Lines[0].NetPrice).ToString("N2")+ "  "+(line.piece.Source.Lines[0].Discount[0] != 0 ? "%"+line.piece.Source.Lines[0].Discount[0].ToString("0.##") : "")+" "+ (line.piece.Source.Lines[0].Discount[1] != 0 ? "%"+line.piece.Source.Lines[0].Discount[1].ToString("0.##") : "")+" "+ (line.piece.Source.Lines[0].Discount[2] != 0 ? "%"+line.piece.Source.Lines[0].Discount[2].ToString("0.##") : "")+" "+ (line.piece.Source.Lines[0].Discount[3] != 0 ? "%"+line.piece.Source.Lines[0].Discount[3].ToString("0.##") : "")+" "+ (line.piece.Source.Lines[0].Discount[4] != 0 ? "%"+line.piece.Source.Lines[0].Discount[4].ToString("0.##") : "")+" "+ (line.piece.Source.Lines[0].Discount[5] != 0 ? "%"+line.piece.Source.Lines[0].Discount[5].ToString("0.##") : ""); pieces.Add(part); }
            // Outside vp, the last piece's note is replaced by the first line's serial or lot
            // label.
            if (mode != "vp" && !cash && a.SerialLabels.Length > 0) pieces[^1]["Not"] = "Seri No: " + string.Join(", ", a.SerialLabels); else if (mode != "vp" && !cash && a.LotLabel.Length > 0) pieces[^1]["Not"] = "Lot No: " + a.LotLabel;
            // Only the final group carries the branch id.
            var create = new Dictionary<string, object> { ["SirketKodu"] = andg.SirketNo }; foreach (var item in await FileInvoiceStore.Header(c, t, mode, input.Options, a.Source, values, andi.CommandTimeoutSeconds, ct)) create[item.Key] = item.Value!; create["CariSubeId"] = last ? a.BranchId : 0;
            // Parameter names are suffixed with the group count so that several headers in one
            // transaction do not clash. Cash documents are written as pieces without detail rows
            // or reservations.
            var doc = await OfferStore.InsertDocumentHeader(c, t, create, user.Id, user.UserName, andi.CommandTimeoutSeconds, ct, $"@doc{groups.Count}",
                $"@sif{groups.Count}A", groups.Count * 4 + 400); proof.Add(pieces); if (!cash) { var purchase = await InsertImportedChildren(c, t, "FaturaSatisDetay", "FaturaSatisDetayId", "FaturaSatisId", doc, pieces, new() { "Not" }, andi.CommandTimeoutSeconds, ct); proof.Add(purchase); foreach (var item in current) foreach (var serialId in item.Selection?.SerialIds ?? []) { var track = await new DocumentSerialStore(c, t, andi.CommandTimeoutSeconds, andg.SirketNo).Reserve(serialId, doc, item.Source.SelectedWarehouse, Text(item.Warehouse, "AmbarKodu"), item.Source.DueDate, item.Source.DocumentNumber, ct); if (track is not null) proof.Add(track); proof.Add(new {purchase, serialId}); } if (current[0].Selection?.Lot?.LotId is > 0) { var lot = await FileInvoiceRules.DocumentLot(c, t, doc, current[0].Selection!.Lot!, current[0].Selection!.SerialIds?.Length ?? 0, andg.SirketNo, andi.CommandTimeoutSeconds, ct, 5000, new { purchase, lotId = current[0].Selection!.Lot!.LotId }); if (lot is not null) proof.Add(lot); } } else { await TransactionalOrderImportStore.Insert(c, t, "SilinmisFaturaSatis", "SilinmisFaturaSatisId", "FaturaId", doc, pieces, andi.CommandTimeoutSeconds, ct); proof.Add(new { cash = true, doc }); }
            groups.Add(new(current.ToArray(), 0, 0, 0, 0)); current.Clear(); }
        // Groups are built from consecutive rows with the same key, so a RowOrder that interleaves
        // rows splits one key into several documents.
        foreach (var line in lines) { if (current.Count > 0 && current[^1].Source.Group != line.Source.Group) await Flush(false); current.Add(line); }
        // Only this final flush receives last-group pricing, branch and serial handling.
        await Flush(true);
        // The fingerprint covers scope, mode, lines, groups, every row read into proof, and the
        // access rights.
        return new FileInvoicePlan([.. lines], [.. groups], [.. diagnostics], Hash(new { Scope, mode, lines, groups, proof, access }));
    }
    /// <summary>
    /// Creates a customer or material card from a source row and returns the stored row.
    /// </summary>
    private async Task<Dictionary<string, object?>> FileInvoiceNewCard(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, bool customer, FileInvoiceRow source, ErpIdentity user, CustomerAccess access, CancellationToken ct)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["SirketKodu"] = andg.SirketNo, ["Turu"] = 0, ["Kodu"] = customer ? source.CustomerCode : source.MaterialCode, ["Adi"] = customer ? source.CustomerName : source.MaterialName, ["Aktif"] = true };
        // Optional text columns are filled with empty strings.
        if (customer) { foreach (var item in "Adres,AltGrupKodu,CepTel,EfaturaGbEtiketi,EfaturaPkEtiketi,Email,Facebook,Fax,GrupKodu,Il,Ilce,IlceKodu,IlKodu,Latide,Longutude,Not1,Not2,Ozelkod2".Split(',')) values[item] = ""; values["Ilgili"] = "Vp Aktarım  Oto Eklenen"; values["Efatura"] = false; values["DevirId"] = 0; values["KonumLatitude"] = decimal.Zero; values["KonumLongitude"] = decimal.Zero; values["Ozelkod1"] = source.CustomerCode; }
        else { values["Kdv"] = source.Vat; values["AlisKdv"] = source.Vat; values["Brm1"] = source.Unit; values["Brm2"] = ""; values["AltKategorikodu"] = ""; values["Ozelkod1"] = "Vp Excel Aktarım"; for (var i = 1; i <= 3; i++) { foreach (var item in new[] { "BrutKg", "NetKg", "Hacim" }) values["Brm" + i + item] = decimal.Zero; if (i > 1) values["Brm" + i + "Carpan"] = decimal.One; } }
        // The rights check runs before the insert, so a card outside the user's rights is never
        // written.
        if (!Allowed(values, access, customer)) throw new ErpAccessDeniedException();
        var table = customer ? "Cariler" : "Malzemeler"; var key = customer ? "CariId" : "MalzemeId";
        var id = await ErpImportedCardStore.Insert(c, t, table, key, values, andg.SirketNo, user.Id, user.UserName, andi.CommandTimeoutSeconds, ct);
        // Single throws if the inserted row cannot be read back for this company.
        var rows = await Read(c, t, $"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", andg.SirketNo)); return rows.Single();
    }
}
