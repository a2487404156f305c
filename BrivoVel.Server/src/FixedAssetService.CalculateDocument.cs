/*
 * Recalculates a fixed-asset document's lines without saving them and returns the computed rows,
 * per-unit quantities and document totals. After permission and scope checks, it loads the stored
 * document, chosen by Id or copy source, and enforces department access on it. Each input line is
 * then parsed, given its extra tax rate, paired with its stored line through the matching line
 * state, and has its amounts resolved from the asset card's VAT rate. Weights collected per line
 * feed the net, gross and tare totals.
 */
using BrivoVel.Application;
using static BrivoVel.Server.FixedAssetStore;

namespace BrivoVel.Server;

/// <summary>Duran Varlıklar belge kaydetme kuralları.</summary>
internal sealed partial class FixedAssetService
{
    public async Task<object> CalculateDocument(FixedAssetDocumentSave input, CancellationToken ct)
    {
        await Demand(input.Program, "Oku", ct);
        CheckScope(input.Scope);
        // LineStates may be null, but when present it must pair one-to-one with Lines, because
        // stateIndex walks both in step.
        if (input.Lines == null || input.LineStates != null && input.LineStates.Length != input.Lines.Length)
            throw new ArgumentException("Belge kalem listesi geçersiz.");
        var pref = await new WebPreferencesStore(menu, settings, config).Read(ct: ct);
        using var cn = menu.SirketBaglantisiOlustur();
        await cn.OpenAsync(ct);
        var store = Store(cn);
        var saved = new List<Dictionary<string, object>>();
        var kgWeights = new List<MaterialVoucherWeight>();
        // A positive Id takes precedence; otherwise CopySource is used, so a copy reads its
        // source's stored lines.
        var headerId = input.Id > 0 ? input.Id : input.CopySource;
        var current = headerId > 0 ? await store.Document(headerId, FixedAssetDocumentRules.Type(input.Program), null, ct) : null;
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, input.Program);
        // Only an existing document is checked: a restricted user must hold the header's
        // department.
        if (current != null && !access.Unrestricted && !access.Departments.Contains(S(current.Header, "BolumKodu")))
            throw new ErpAccessDeniedException();
        var stateIndex = 0;
        foreach (var raw in input.Lines)
        {
            var l = ErpFieldValues.Parse(FixedAssetDocumentRules.LineFields, raw);
            var tax = 0m;
            if (S(l, "EkVergiKodu") != "")
            {
                var rows = await store.Read("SELECT TOP(1) KdvOrani FROM dbo.EkVergiKodlari WHERE Kodu=@code", null, ct, ("@code", l["EkVergiKodu"]));
                if (rows.FirstOrDefault() is { } r) tax = D(r, "KdvOrani");
            }
            var state = input.LineStates?[stateIndex++];
            // The stored line is looked up only for a positive state Id; SingleOrDefault throws if
            // two stored lines share that Id.
            var old = state?.Id > 0 ? current?.Lines.SingleOrDefault(r => N(r, "Id") == state.Id) : null;
            var asset = await store.Card(N(l, "DemirbasId"), null, ct);
            kgWeights.Add(FixedAssetDocumentRules.Weight(l, asset));
            // Program "12-2-1" uses the card's Kdv rate and any other program uses AlisKdv; the
            // mode defaults to "local" when there are no line states.
            foreach (var kv in FixedAssetDocumentRules.ResolveAmounts(l, old, state?.Mode ?? "local", D(asset, input.Program == "12-2-1" ? "Kdv" : "AlisKdv"), tax, pref.Values.PurchasePriceVatIncluded))
                l[kv.Key] = kv.Value;
            saved.Add(l);
        }
        var kg = MaterialVoucherRules.Weights(kgWeights, false);
        // Material groups rows by non-empty Brm, sums Miktar and sorts units by current culture.
        return new
        {
            Rows = saved,
            Material = saved.GroupBy(r => S(r, "Brm")).Where(g => g.Key != "").OrderBy(g => g.Key, StringComparer.CurrentCulture).Select(g => new { Unit = g.Key, Quantity = g.Sum(r => D(r, "Miktar")) }),
            Totals = new
            {
                Net = kg.Item1,
                Gross = kg.Item2,
                Tare = kg.Item3,
                Total = saved.Sum(r => D(r, "Brut")),
                Vat = saved.Sum(r => D(r, "Kdv")),
                TaxedVat = saved.Sum(r => D(r, "EkVergiTutari")),
                Grand = saved.Sum(r => D(r, "GenelTutar")),
                CurrencyGrand = saved.Sum(r => D(r, "DovizGenelTutar"))
            }
        };
    }
}
