/*
 * Serves stored incoming UBL e-invoices from their database row. The row is parsed into a detail
 * model, decoded to raw XML, rendered to HTML or PDF, mined for a draft supplier card, or updated
 * by a state command. Each method reaches Authorize, directly or through RawXml. With import set,
 * Detail also matches customers by the supplier's tax id and filters them by the user's access
 * rights. It then keeps only product mappings that belong to those visible customers. SetState
 * checks an optimistic version and writes the changed columns plus a log row inside one
 * serializable transaction.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class IncomingInvoiceService
{
    internal async Task<object> Detail(int id, CancellationToken ct, bool import = false, bool assets = false)
    {
        await Authorize(ct);
        if (Demo)
            throw new CardRuleException("Örnek ortamda gelen UBL belgesi yok.", StatusCodes.Status404NotFound);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await Row(c, null, id, ct);
        var document = IncomingInvoiceUbl.Parse(Bytes(row));
        // Without import only the id, row version and parsed document are returned; the customer
        // and mapping lookups below are skipped.
        if (!import)
            return new { id, version = Version(row), document };
        // Matches either tax column against the supplier id; the @tax<>'' guard makes an empty
        // supplier id match no customer at all.
        var customers = await SqlRowReader.Read(c, null, "SELECT CariId id,Kodu code,Adi name,BolumKodu,YetkiKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company AND (VergiNo=@tax OR TckNo=@tax) AND @tax<>'' AND ISNULL(Aktif,1)=1", _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo), ("@tax", document.SupplierTaxId));
        // The rights code passed here depends on whether asset or item mappings are requested.
        var access = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, assets ? "12-2-1" : "3-2-1");
        // A customer stays when access is unrestricted, or when its department and code are each
        // empty or allowed and its type is not hidden; a null type counts as 0.
        customers = customers.Where(r => access.Unrestricted || ((string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("BolumKodu"))) || access.Departments.Contains(Convert.ToString(r.GetValueOrDefault("BolumKodu"))!)) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("YetkiKodu"))) || access.Codes.Contains(Convert.ToString(r.GetValueOrDefault("YetkiKodu"))!)) && !access.HiddenTypes.Contains(Convert.ToInt16(r["Turu"] ?? 0)))).ToList();
        // Ids are captured before the projection below, which drops BolumKodu, YetkiKodu and Turu
        // from each row.
        var visibleIds = customers.Select(r => Convert.ToInt32(r["id"])).ToHashSet();
        // Only id, code and name of each customer reach the caller.
        customers = customers.Select(r => r.Where(p => p.Key is "id" or "code" or "name").ToDictionary(p => p.Key, p => p.Value)).ToList();
        // The asset query aliases m.Id as MalzemeId so the projection below reads the same column
        // name in both branches.
        var rows = await SqlRowReader.Read(c, null, assets
            ? "SELECT e.CariId,e.MusteriUrunKodu,m.*,m.Id AS MalzemeId FROM dbo.EfaturaMalzemeEsleme e JOIN dbo.Demirbaslar m ON m.Id=e.DemirbasId AND m.SirketKodu=e.SirketKodu WHERE e.SirketKodu=@company AND e.Demirbas=1 AND ISNULL(m.Aktif,1)=1"
            : "SELECT e.CariId,e.MusteriUrunKodu,m.* FROM dbo.EfaturaMalzemeEsleme e JOIN dbo.Malzemeler m ON m.MalzemeId=e.MalzemeId AND m.SirketKodu=e.SirketKodu WHERE e.SirketKodu=@company AND ISNULL(e.Demirbas,0)=0 AND ISNULL(m.Aktif,1)=1", _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo));
        // A mapping survives only if its customer is in visibleIds and the item's own department
        // and code pass the same rule; hidden customer types are not rechecked here.
        rows = rows.Where(r => visibleIds.Contains(Convert.ToInt32(r["CariId"])) && (access.Unrestricted || ((string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("BolumKodu"))) || access.Departments.Contains(Convert.ToString(r.GetValueOrDefault("BolumKodu"))!)) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("YetkiKodu"))) || access.Codes.Contains(Convert.ToString(r.GetValueOrDefault("YetkiKodu"))!))))).ToList();
        var mappings = rows.Select(r => new { cardId = r["CariId"], productCode = r["MusteriUrunKodu"], unit = new { itemId = r["MalzemeId"], code = r["Kodu"], name = r["Adi"], unit = r["Brm1"], units = InvoiceUnits.Read(r) } });
        // archived is set only when Kaydedildi holds a boolean true. replied is set for a trimmed,
        // case-insensitive RED reply type (so " red " counts) or for an external cancellation.
        return new { id, version = Version(row), document, customers, mappings, archived = row.GetValueOrDefault("Kaydedildi") is true, replied = Convert.ToString(row.GetValueOrDefault("YanitTuru"))?.Trim().Equals("RED", StringComparison.OrdinalIgnoreCase) == true || row.GetValueOrDefault("HariciYollaIptalEdildi") is true };
    }

    /// <summary>
    /// Returns the decoded XML bytes together with HTML rendered from them; standard is handed to
    /// the viewer unchanged.
    /// </summary>
    internal async Task<(byte[] Bytes, string Html)> View(int id, CancellationToken ct, bool standard = false)
    {
        var xml = await RawXml(id, ct);
        return (xml, IncomingInvoiceViewer.Render(xml, standard));
    }
    /// <summary>
    /// The PDF is produced from the same HTML that View returns, so both share its rendering mode.
    /// </summary>
    internal async Task<byte[]> Pdf(int id, CancellationToken ct, bool standard = false) => await HtmlPdfRenderer.Render((await View(id, ct, standard)).Html, _configuration, ct);

    internal async Task<byte[]> RawXml(int id, CancellationToken ct)
    {
        await Authorize(ct);
        if (Demo)
            throw new CardRuleException("Örnek ortamda UBL dosyası yok.", StatusCodes.Status404NotFound);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await Row(c, null, id, ct);
        // Decode turns the stored column bytes into the XML file content.
        return IncomingInvoiceUbl.Decode(Bytes(row));
    }

    internal async Task<object> SupplierDraft(int id, CancellationToken ct)
    {
        await Authorize(ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await Row(c, null, id, ct);
        // The loaded XML supplies address and contact fields, while the parse below supplies the
        // tax id and name.
        var xml = IncomingInvoiceUbl.Load(Bytes(row));
        XNamespace cac = IncomingInvoiceUbl.Cac;
        // Single throws if the document has no Invoice element or more than one.
        var invoice = xml.Descendants(XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")).Single();
        var supplier = invoice.Element(cac + "AccountingSupplierParty")?.Element(cac + "Party");
        var address = supplier?.Element(cac + "PostalAddress");
        var person = supplier?.Element(cac + "Person");
        var contact = supplier?.Element(cac + "Contact");
        var parsed = IncomingInvoiceUbl.Parse(Bytes(row));
        // An 11-character id such as a personal number fills TckNo and leaves VergiNo empty; a
        // 10-character one does the reverse, and any other length fills neither. The country
        // defaults to TR when none is given.
        var values = new Dictionary<string, string>
        {
            ["Kodu"] = "EFATURA_" + parsed.SupplierTaxId,
            ["Adi"] = parsed.SupplierName,
            ["Turu"] = "1",
            ["VergiNo"] = parsed.SupplierTaxId.Length == 10 ? parsed.SupplierTaxId : "",
            ["TckNo"] = parsed.SupplierTaxId.Length == 11 ? parsed.SupplierTaxId : "",
            ["SahisAdi"] = Text(person, "FirstName"),
            ["SahisSoyadi"] = Text(person, "FamilyName"),
            ["Adres"] = Text(address, "StreetName"),
            ["Il"] = Text(address, "CityName"),
            ["Ilce"] = Text(address, "CitySubdivisionName"),
            ["PostaKodu"] = Text(address, "PostalZone"),
            ["Ulke"] = Text(address?.Element(cac + "Country"), "IdentificationCode") is "" ? "TR" : Text(address?.Element(cac + "Country"), "IdentificationCode"),
            ["VergiDaire"] = Text(supplier?.Element(cac + "PartyTaxScheme")?.Element(cac + "TaxScheme"), "Name"),
            ["Tel1"] = Text(contact, "Telephone"),
            ["Email"] = Text(contact, "ElectronicMail"),
            ["WebSite"] = Text(supplier, "WebsiteURI")
        };
        return new { values };
    }

    internal async Task<object> SetState(IncomingStateInput input, CancellationToken ct)
    {
        // Unknown commands are rejected before any authorization or database work.
        if (input.Action is not ("read" or "note" or "unread" or "assign" or "printed" or "archive" or "approve" or "unprinted" or "unarchive" or "unapprove" or "unassign" or "externalCancel"))
            throw new ArgumentException("Gelen fatura durum komutu geçersiz.");
        if ((input.Text?.Length ?? 0) > 4000)
            throw new ArgumentException("Açıklama en fazla 4000 karakter olabilir.");
        await Authorize(ct);
        if (Demo)
            throw new ArgumentException("Örnek ortamda kayıt yapılmaz.");
        // Every command except read also needs archive rights.
        if (input.Action != "read")
            await AuthorizeArchive(ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the row read, the version check and the write atomic
        // against concurrent changes.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var row = await Row(c, t, input.Id, ct);
        // The caller must send the version it last saw; a mismatch means another change landed
        // first and yields 409.
        if (Version(row) != input.Version)
            throw new CardRuleException("Gelen fatura değişti. Yenileyip tekrar deneyin.", StatusCodes.Status409Conflict);
        var username = _menu.AktifKullanici.DisplayName + " · Web App";
        var now = DateTime.Now;
        var values = new Dictionary<string, object?>();
        switch (input.Action)
        {
            case "read":
            case "unread":
                values["Okundu"] = input.Action is "read";
                break;
            case "printed":
            case "unprinted":
                values["Yazdirildi"] = input.Action is "printed";
                break;
            case "archive":
            case "unarchive":
                values["Arsivlendi"] = input.Action is "archive";
                // Both archive and unarchive stamp the acting user and time.
                values["ArsivleyenKullanici"] = username;
                values["ArsivZamani"] = now;
                break;
            case "note":
                values["OzelNot"] = input.Text ?? "";
                break;
            case "approve":
            case "unapprove":
                values["YoneticiOnayi"] = input.Action is "approve";
                // Unapprove clears the approver name but still stamps the date.
                values["YoneticiOnaylayan"] = input.Action is "approve" ? username : "";
                values["YoneticiOnayTarihi"] = now;
                break;
            case "externalCancel":
                // An external cancel must carry a non-blank reason, which is stored as the
                // cancellation detail.
                if (string.IsNullOrWhiteSpace(input.Text))
                    throw new ArgumentException("Harici iptal açıklaması zorunludur.");
                values["HariciYollaIptalEdildi"] = true;
                values["IptalDetayi"] = input.Text;
                break;
            case "unassign":
                // Only the current assignee may unassign; the interpolation turns a null assignee
                // into an empty string, which then fails against a real user name.
                if ($"{row.GetValueOrDefault("AtananKullaniciAdi")}" != _menu.AktifKullanici.UserName)
                    throw new ErpAccessDeniedException();
                values["AtananKullaniciAdi"] = null;
                values["AtananKullaniciAdiSoyadi"] = null;
                values["AtamaTarihi"] = null;
                break;
            case "assign":
                // The target user is resolved from the supplied id before the assignment columns
                // are filled.
                var assignee = await AssignmentUser(input.UserId, ct);
                values["AtananKullaniciAdi"] = assignee.UserName;
                values["AtananKullaniciAdiSoyadi"] = assignee.DisplayName;
                values["AtamaTarihi"] = now;
                break;
        }
        // Only the columns collected in values are written to the row with this Id.
        await SqlRecordWriter.Write(c, t, "EfaturalarGelen", "Id", input.Id, values, _settings.CommandTimeoutSeconds, ct);
        // The log insert runs in the same transaction, so the audit row exists exactly when the
        // state change does; its flags mark it as a modification.
        await using var cmd = new SqlCommand("INSERT dbo.Log(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@now,@header,N'Web App · Gelen e-fatura durum değişikliği',@uid,@user,16,1,@id,@company,0,1,0)", c, t) { CommandTimeout = _settings.CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@id", input.Id);
        cmd.Parameters.AddWithValue("@now", now);
        cmd.Parameters.AddWithValue("@user", username);
        cmd.Parameters.AddWithValue("@header", "Web App · Gelen e-fatura · " + input.Action);
        cmd.Parameters.AddWithValue("@uid", _menu.AktifKullanici.Id);
        cmd.Parameters.AddWithValue("@company", _menu.SirketNo);
        await cmd.ExecuteNonQueryAsync(ct);
        // An exception before this point leaves the transaction uncommitted, and disposal rolls
        // back both the update and the log row.
        await t.CommitAsync(ct);
        return new { ok = true };
    }
}
