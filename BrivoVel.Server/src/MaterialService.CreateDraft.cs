/*
 * Builds an unsaved material or service card draft, either blank or copied from an existing card.
 * The method opens a company connection and reads the source row under the caller's creation
 * access. It then derives the initial values and reads the source's pictures, prices, variants and
 * payload for a version stamp. It picks the card code from a copied code, a dynamic template's
 * preview or the standard numbering preview. Field metadata and label references are built last
 * for the returned record.
 */
using System.Data;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BrivoVel.Application;

namespace BrivoVel.Server
{
    internal sealed partial class MaterialService
    {
        public async Task<object> Create(int sourceId, bool services, CancellationToken ct)
        {
            // Zero means a blank draft and a positive id means a copy, so only negative ids are
            // rejected here.
            if (sourceId < 0) throw new ArgumentException("Kopyalanacak kart geçersiz.");
            var access = await CreationAccess(ct);
            using var connection = session.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var source = sourceId > 0
                ? await Row(connection, null, sourceId, access, false, ct)
                : null;
            if (source != null)
            {
                // When copying, the source's Turu decides between service and material, overriding
                // the caller's flag.
                services = MaterialPresentation.IsService(Convert.ToInt32(source["Turu"] ?? 0));
            }

            var values = CreationValues(source, services);
            var lookup = new SqlMaterialLookupReader(sqlOptions);
            if (source == null)
            {
                // A blank draft takes the first branch code the lookup returns, or an empty string
                // when there is none; the filter argument differs for services.
                var branchRows = await lookup.Read(connection, session.SirketNo, access, 0, services ? 4 : 0, "BolumKodu", "", false, ct);
                values["BolumKodu"] = branchRows.FirstOrDefault()?.GetValueOrDefault("value")?.ToString() ?? "";
            }
            var store = new SqlMaterialCreationStore(sqlOptions, session.SirketNo);
            // Blank drafts keep these empty, so the version below is computed over empty lists
            // plus an empty payload.
            var pictures = source == null ? new List<Dictionary<string, object?>>() : await store.Pictures(connection, null, sourceId, ct);
            var prices = source == null ? new List<Dictionary<string, object?>>() : await store.Prices(connection, null, sourceId, ct);
            var variants = source == null ? new List<Dictionary<string, object?>>() : await new SqlMaterialVariantStore(sqlOptions, session.SirketNo).Read(connection, null, sourceId, ct);
            var payload = source == null ? new Dictionary<string, object?>() : await store.Payload(connection, null, sourceId, ct);
            // Numbering options are scoped by company, user, branch code and a kind number that
            // differs between services and materials.
            var numbers = await ErpNumbering.Read(connection, null, new ErpNumberScope(session.SirketNo, session.AktifKullanici.Id, values.GetValueOrDefault("BolumKodu") ?? "", 1, services ? 115 : 110), ct);
            // The first standard numbering is the default unless a copied code or a dynamic
            // template overrides it.
            var numberings = numbers; var autoNumber = numberings.FirstOrDefault(n => n.Mode == "standard"); string? copiedCode = null;
            if (source != null)
            {
                copiedCode = await store.CopyCode(connection, values.GetValueOrDefault("Kodu"), ct);
                var templateId = Convert.ToInt32(source.GetValueOrDefault("DinamikNumaraSablonuId") ?? 0);
                // The template path runs only when CopyCode produced no code and the source names
                // a template.
                if (copiedCode == null && templateId > 0)
                {
                    using var counterConnection = session.SistemBaglantisiOlustur();
                    await counterConnection.OpenAsync(ct);
                    var settings = await SqlRowReader.Read(counterConnection, null, "SELECT DinamikNumaraSablonuKopyalamaliArttirimDevreDisi FROM dbo.Sirketler WHERE ID=@id", sqlOptions.CommandTimeoutSeconds, ct, ("@id", session.AktifSirket.Id));
                    var disabled = settings.Single()["DinamikNumaraSablonuKopyalamaliArttirimDevreDisi"];
                    // A null or non-boolean setting counts as not disabled, so the template
                    // counter is used unless the flag is exactly true.
                    if (disabled is not bool copiedCounterDisabled || !copiedCounterDisabled)
                    {
                        // The template must appear among the numberings read for this user and
                        // branch; otherwise the draft fails with status 409.
                        autoNumber = numberings.SingleOrDefault(n => n.Mode == "dynamic" && n.Id == templateId) ?? throw new CardRuleException("Kaynak kartın dinamik şablonu kullanıcı/bölüm kapsamında bulunamadı.", 409);
                    }
                }
            }
            // Precedence is the copied code, then the chosen numbering's preview, then an empty
            // string.
            values["Kodu"] = copiedCode ?? autoNumber?.Preview ?? "";
            var schema = await Schema(connection, null, "Malzemeler", ct);
            var extra = catalog.Data.Fields.ToArray();
            extra = extra.Concat([new("Turu", services ? "Hizmet Türü" : "Malzeme Türü", "Genel", "integer", false, "text"), new("Aktif", "Aktif", "Genel", "boolean", false, "text")]).ToArray();
            // The dealer field is offered only when the Malzemeler schema actually has that
            // column.
            if (schema.ContainsKey("BayiClientId")) extra = extra.Concat([new("BayiClientId", "Bayi", "Genel", "integer", false, "lookup")]).ToArray();
            var fields = MaterialPresentation.Fields(extra, services, await new SqlMaterialPresentationReader(session, sqlOptions).Labels(ct));
            var nextRecord = values.ToDictionary(p => p.Key, p => (object?)p.Value);
            var labelReferences = await new SqlMaterialCardPresentationReader(sqlOptions).Read(connection, session.SirketNo, nextRecord, fields.ToList(), access, ct);
            return new
            {
                record = Card(0, nextRecord, fields, true, false, Array.Empty<string>(), labelReferences),
                scopeToken = ScopeToken(),
                servicePanel = services,
                sourceId = sourceId,
                sourceFingerprint = source == null ? null : MaterialCardRules.Fingerprint(Strings(source)),
                sourceVersion = SqlMaterialCreationStore.Version(pictures.Concat(prices).Concat(variants).Append(payload)),
                numberings = numberings,
                numberingToken = copiedCode == null ? autoNumber : null,
                priceCount = prices.Count,
                variantCount = variants.Count,
                note = "Yeni kart kaydı; barkod, reçete ve diğer alt tablolar kopyalanmaz. Fiyat kopyalama ayrıca seçilir."
            };
        }

    }
}
