/*
 * Turns quote editor input into line rows and reconciles a quote's attached documents, with all
 * queries and writes going through the caller's transaction. Lines computes amounts once, then
 * maps each nonzero-quantity line to a column dictionary, checking unit and payment changes
 * against the stored line. Attachments treats the input list as the complete set: negative ids
 * keep header slots, positive ids keep existing documents, zero ids upload new files, and old
 * entries that are not listed are removed.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed partial class QuoteEditorStore
{
    async Task<List<Dictionary<string, object>>> Lines(InvoiceCustomer customer, QuoteEditorGraph parent, QuoteEditorInput input, SqlTransaction t, CancellationToken ct)
    {
        // amounts.Lines shares index i with input.Lines, so skipped zero-quantity lines still keep
        // their position.
        var amounts = QuoteEditorRules.Calculate(input, VatIncluded, QuoteCalculationProfile.Standard);
        var lines = new List<Dictionary<string, object>>();
        for (var i = 0; i < input.Lines.Length; i++)
        {
            // Zero-quantity lines produce no row, so the result can be shorter than input.Lines.
            var row = input.Lines[i]; var l = row.Value; if (l.Quantity == 0) continue;
            var m = await Cards.Reference(false, l.MaterialId, t, false, ct);
            var oldLine = parent?.Lines.SingleOrDefault(x => x.TryGetValue("Id", out var v) && v is not DBNull && Convert.ToInt32(v) == row.LineId);
            // Unit resolution runs only for new lines or when the unit, sequence or factor differ
            // from the stored line.
            if (oldLine is null || S(oldLine, "Brm") != l.Unit || N(oldLine, "BrmSira") != l.UnitSequence || N(oldLine, "BrmCarpani") != l.UnitFactor)
                InvoiceUnits.Resolve(m, new InvoiceLineInput(0, l.MaterialId, l.Unit, l.Quantity, l.Price, l.Vat, l.Discounts, "", l.UnitSequence, l.UnitFactor));
            var changedPayment = l.PaymentId > 0 && (oldLine is null || N(oldLine, "OdemeId") != l.PaymentId);
            // A payment type is checked only when set and new or changed. It must match exactly
            // one row for the company or a shared row (null or empty company code); otherwise
            // access is denied.
            if (changedPayment && (await Rows(t, "SELECT ID FROM dbo.OdemeTipleri WHERE ID=@id AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='')", ct, ("@id", l.PaymentId))).Count != 1)
                throw new ErpAccessDeniedException();
            var a = amounts.Lines[i];
            var storedPrice = StoredUnitPrice(row, a);
            // AnaMiktari is in base units: 3 boxes with factor 12 gives 36. Brut uses the stored
            // price, while Net, Kdv and the totals come from the calculated amounts.
            var r = new Dictionary<string, object>
            {
                ["SirketKodu"] = context.Company, ["BolumKodu"] = input.Department, ["Turu"] = mode.Type, ["Tarih"] = input.Date, ["MalzemeId"] = l.MaterialId, ["Miktar"] = l.Quantity,
                ["AnaMiktari"] = l.Quantity * l.UnitFactor, ["Brm"] = l.Unit, ["BrmSira"] = l.UnitSequence, ["BrmCarpani"] = l.UnitFactor, ["BrmFiyati"] = storedPrice,
                ["Brut"] = l.Quantity * storedPrice, ["Net"] = a.Net, ["Kdv"] = a.Tax, ["GenelTutar"] = a.Total, ["IskTutari"] = a.Discount, ["Aciklama"] = l.Description,
                ["DetayAciklama"] = l.DetailDescription, ["OdemeId"] = l.PaymentId,
                ["DovizTuru"] = (l.Currency ?? input.Currency).Type, ["DovizBirimFiyat"] = a.CurrencyPrice, ["DovizGenelTutar"] = a.CurrencyTotal, ["KdvOran"] = l.Vat
            };
            // Discounts must supply at least six entries for Isk1 to Isk6.
            for (var j = 0; j < 6; j++) r["Isk" + (j + 1)] = l.Discounts[j];
            lines.Add(r);
        }
        return lines;
    }

    async Task Attachments(SqlTransaction t, int id, QuoteEditorGraph old, QuoteEditorInput input, CancellationToken ct)
    {
        // A null list leaves attachments untouched. An empty array deletes every old document and
        // clears every header slot.
        if (input.Attachments is null) return;
        if (input.Attachments.Length > 100) throw new CardRuleException("Tek kayıt isteğinde en fazla 100 dosya desteklenir.", 400, null);
        // Only nonzero ids must be unique, so several new uploads with Id 0 are allowed.
        if (input.Attachments.Where(a => a.Id != 0).GroupBy(a => a.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Doküman kimliği tekrarlı.");
        long total = 0;
        foreach (var a in input.Attachments)
        {
            if (a.Name is null || a.Description is null || a.Name.Length > 255 || a.Description.Length > 4000) throw new ArgumentException("Doküman adı veya açıklaması geçersiz.");
            if (a.Id < 0)
            {
                // Ids -1 to -10 map to EkBelge1 to EkBelge10 and are accepted only if that old
                // header slot holds bytes.
                if (a.Id >= -10 && old?.Header.GetValueOrDefault("EkBelge" + (-a.Id).ToString()) is byte[]) continue;
                throw new ErpAccessDeniedException();
            }
            if (a.Id > 0)
            {
                // Existing documents must belong to the old quote, and only their description is
                // rewritten.
                if (old is null || !old.Documents.Any(d => d["Id"].Equals(a.Id))) throw new ErpAccessDeniedException();
                await Write(t, "TeklifDokuman", "Id", a.Id, new Dictionary<string, object> { ["Aciklama"] = a.Description }, ct);
                continue;
            }
            byte[] data;
            try { data = Convert.FromBase64String(a.Data ?? throw new ArgumentException("Dosya verisi eksik.")); }
            catch (FormatException) { throw new ArgumentException("Dosya verisi geçersiz."); }
            // The total counts new files only: two 12 MB uploads each pass the 16 MB check, but
            // the second raises the total to 24 MB and fails.
            total += data.Length; if (data.Length > 16*1024*1024 || total > 20*1024*1024) throw new CardRuleException("Tek dosya 16 MB, yeni dosyalar toplamı 20 MB istek sınırını aşamaz.", 400, null);
            // GetFileName drops any directory part of the supplied name.
            var name = Path.GetFileName(a.Name);
            await Write(t, "TeklifDokuman", "Id", 0, new Dictionary<string, object>
            { ["BelgeId"] = id, ["Belge"] = data, ["DosyaAdi"] = name, ["Aciklama"] = a.Description, ["Uzanti"] = Path.GetExtension(name),
              ["BelgeTuru"] = 0, ["BelgeTuruYazi"] = "", ["DosyaTuru"] = "application/octet-stream", ["KullaniciId"] = context.UserId,
              ["SessionCode"] = "Web App", ["YuklemeKonumu"] = "" }, ct);
        }
        foreach (var d in old?.Documents ?? [])
        {
            if (input.Attachments.Any(a => a.Id == Convert.ToInt32(d["Id"]))) continue;
            using var c = new SqlCommand("DELETE dbo.TeklifDokuman WHERE Id=@id AND BelgeId=@parent", connection, t); c.CommandTimeout = timeout;
            c.Parameters.AddWithValue("@id", d["Id"]); c.Parameters.AddWithValue("@parent", id);
            // The delete is limited to this quote. Any count other than one affected row is
            // reported as a 409 conflict.
            if (await c.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Doküman değişti; teklif kaydı geri alındı.", 409, null);
        }
        if (old is null) return;
        // Header slots that hold data but whose negative id was not sent are set to null.
        for (var i = 1; i <= 10; i++)
            if (old.Header.GetValueOrDefault("EkBelge" + i) is byte[] && input.Attachments.All(a => a.Id != -i))
                await Write(t, "Teklifler", "TeklifId", id, new Dictionary<string, object> { ["EkBelge" + i] = null }, ct);
    }
}
