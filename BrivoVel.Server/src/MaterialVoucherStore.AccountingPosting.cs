/*
 * Posts a material voucher to an accounting voucher inside one serializable transaction, and is
 * called twice. A call with null input computes the projected lines, picks a voucher number and
 * builds a version string, then commits without writing anything and returns that as a preview. A
 * call with confirmed input recomputes everything, requires the caller's version to match, and
 * then writes the header and detail rows, consumes the number, marks the source voucher and logs.
 * Cost and LastCost pick a unit cost by kind. All of it relies on the connection, context, policy
 * and timeout fields of the partial class.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.MaterialAccounting;
using BrivoVel.Application.MaterialDocuments;
namespace BrivoVel.Server;
internal sealed partial class MaterialVoucherStore
{
        /// <summary>
        /// With batch true, the number template row is locked and hashed without its counter
        /// columns, so other items posted against the same template keep this version valid.
        /// </summary>
        internal async Task<object> PostAccounting(int id, MaterialVoucherCommand? input, AccountingVoucherContext accounting, CancellationToken ct, bool batch = false)
        {
            // Denied when the HidePrices policy flag is set or when the accounting context's
            // company, company id or user differs from the store's own context.
            if (B(policy, "HidePrices") || accounting.Company != context.Company || accounting.CompanyId != context.CompanyId || accounting.UserId != context.UserId)
            {
                throw new ErpAccessDeniedException();
            }
            using SqlTransaction t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            // The snapshot is read inside the transaction, so the checks and the version below see
            // the same data, and r.Version becomes part of the hash.
            MaterialVoucherSnapshot r = await Snapshot(id, t, ct);
            Dictionary<string, object> h = r.Header;
            // Either marker blocks reposting: the flag, or any positive MuhasebeFisId.
            if (B(h, "Muhasebelesti") || I(h, "MuhasebeFisId") > 0)
            {
                throw new CardRuleException("Fiş önceden muhasebeleşmiş veya muhasebe işareti taşıyor.");
            }
            if (!accounting.Visible(h))
            {
                throw new ErpAccessDeniedException();
            }
            // The voucher date has to pass the period rules for both document kinds, 1 and 11.
            DateTime date = Convert.ToDateTime(h["Tarih"]);
            await ErpDocumentPeriodRules.DemandDate(connection, t, context.Company, 1, date, timeout, ct);
            await ErpDocumentPeriodRules.DemandDate(connection, t, context.Company, 11, date, timeout, ct);
            // UPDLOCK,HOLDLOCK keeps the range locked until commit, so a concurrent posting of the
            // same source cannot insert detail rows between this check and the writes below.
            List<Dictionary<string, object>> exact = await Rows(t, "SELECT Id FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KaynakBelgeTuru=1 AND KaynakBelgeReferans=@id", ct, ("@company", context.Company), ("@id", id));
            if (exact.Count > 0)
            {
                throw new CardRuleException("Fişe ait muhasebe hareketi zaten var; bağlantısını kontrol edin.");
            }
            MaterialPostingProjection.Snapshot data = new();
            data.MalzemeFisleri.Add(PostingRow<MalzemeFisleri>(h));
            List<Dictionary<string, object>> accounts = await Rows(t, "SELECT * FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id", ct, ("@company", context.Company));
            data.MuhasebeHesapPlani = [.. accounts.Select(PostingRow<MuhasebeHesapPlani>)];
            List<Dictionary<string, object>> materials = [];
            // Lines whose Turu is "Not" or "Hizmet" are left out. Each distinct MalzemeId is
            // loaded once and also hashed into the version.
            foreach (Dictionary<string, object> line in r.Lines.Where(line => S(line, "Turu") is not "Not" and not "Hizmet"))
            {
                data.BelgeDetaylari.Add(PostingRow<BelgeDetaylari>(line));
                if (!materials.Any(material => material["Id"].Equals(line["MalzemeId"])))
                {
                    Dictionary<string, object> material = await Material(I(line, "MalzemeId"), t, ct);
                    materials.Add(material);
                    data.Malzemeler.Add(PostingRow<Malzeme>(material));
                }
            }
            MaterialPostingProjection projection = new(context.Company, data);
            // Project fills projection.Lines and projection.Description, which everything below
            // uses.
            projection.Project(id);
            List<Dictionary<string, object>> optionRows = await Rows(t, "SELECT * FROM dbo.MuhasebelestirmeAyar WITH(HOLDLOCK) WHERE SirketKodu=@company", ct, ("@company", context.Company));
            // Only the first settings row is used. With no row, an empty dictionary is read
            // instead.
            Dictionary<string, object> options = optionRows.FirstOrDefault() ?? new Dictionary<string, object>();
            List<MaterialPostingProjection.MuhasebeFisDetayi> lines = B(options, "FisKalemBirlestir")
                ? projection.DetaylariBirlestir(projection.Lines)
                : projection.Lines;
            if (B(options, "SifirTutarliSatirlarFiseAktarma"))
            {
                // A line is kept when either side is nonzero, so a debit-only line survives.
                lines = [.. lines.Where(x => x.Borc != decimal.Zero || x.Alacak != decimal.Zero)];
            }
            // Allows a rounding gap of up to 0.05: debits of 100.03 against credits of 100.00
            // pass, while 100.06 against 100.00 throws. Any line without an account id (HesapId ≤
            // 0) also throws.
            if (lines.Any(x => x.HesapId <= 0) || Math.Abs(lines.Sum(x => x.Borc) - lines.Sum(x => x.Alacak)) > 0.05m)
            {
                throw new CardRuleException("Fişte fark veya eksik muhasebe hesabı var.");
            }
            ErpNumberScope scope = new ErpNumberScope(context.Company, context.UserId, S(h, "BolumKodu"), 11, 1);
            // Takes the first "standard" option with a nonempty Preview. That preview string is
            // written as the voucher number and checked for uniqueness below.
            ErpNumberOption numbering = (await ErpNumbering.Read(connection, t, scope, ct, true)).FirstOrDefault(item => item.Mode == "standard" && item.Preview != "")
                ?? throw new CardRuleException("Muhasebe fişi için standart numara şablonu tanımlayın.");
            object optionVersion = numbering;
            if (batch)
            {
                List<Dictionary<string, object>> template = await Rows(t, "SELECT * FROM dbo.NumaraSablonu WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", numbering.Id), ("@company", context.Company));
                Dictionary<string, object> row = template.Single();
                // Dropping SonNumara and SonNo leaves the counter out of the hash, while any other
                // template edit changes the version.
                optionVersion = row.Where(item => item.Key is not ("SonNumara" or "SonNo")).ToDictionary(item => item.Key, item => item.Value);
            }
            // The client must send this string back on the confirming call. A change to the
            // source, the materials, the chart of accounts, the settings, the numbering or the
            // rounding policy yields a different string.
            string version = RowVersion(new Dictionary<string, object>
            {
                ["source"] = r.Version,
                ["materials"] = materials,
                ["accounts"] = accounts,
                ["options"] = options,
                ["numbering"] = optionVersion,
                ["round"] = new
                {
                    enabled = B(policy, "MuhasebelestirmeAnindaYuvarlamaYapilsin"),
                    method = I(policy, "MuhasebelestirmeYuvarlamaMetodu"),
                    account = S(policy, "MuhasebelestirmeYuvarlamaFarkHesabiBorc")
                }
            });
            if (input is null)
            {
                // The preview commits only to release the locks, since nothing has been written.
                await t.CommitAsync(ct);
                return new
                {
                    version,
                    scope = context.Scope,
                    sessionScope = $"{context.UserId}:{context.CompanyId}",
                    voucherNumber = numbering.Preview,
                    rows = lines.Select(x => new
                    {
                        accountId = (object)x.HesapId,
                        debit = DecimalText(x.Borc),
                        credit = DecimalText(x.Alacak)
                    }),
                    totalAmount = DecimalText(lines.Sum(x => x.Borc))
                };
            }
            // Confirmation and the caller's scope are checked before the version, so a mismatched
            // scope is reported as access denied.
            if (!input.Confirmed || input.Scope != context.Scope)
            {
                throw new ErpAccessDeniedException();
            }
            if (input.Version != version)
            {
                throw new CardRuleException("Fiş, malzeme hesapları, muhasebe ayarları veya numara değişmiş. Önizlemeyi yenileyin.");
            }
            // The preview number may have been taken since the preview was shown. The lock holds
            // the range until commit.
            List<Dictionary<string, object>> existing = await Rows(t, "SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", context.Company), ("@no", numbering.Preview));
            if (existing.Count > 0)
            {
                throw new CardRuleException("Muhasebe fişi numarası kullanılıyor.");
            }
            DateTime now = DateTime.Now;
            string actor = context.UserName + " · Web App";
            string title = MaterialVoucherRules.Mode(I(h, "Turu")).Title;
            string description = S(h, "No") + "," + title + "," + S(h, "Aciklama") + "," + projection.Description;
            // GizliBelge is copied from the source when the source holds a non-null value.
            // Otherwise it is null when the policy flag is set and false when it is not.
            object? hidden = h.GetValueOrDefault("GizliBelge") ?? (B(policy, "GizliBelgeYapisiFiiliGercekSeklindeOlsun") ? null : (object)false);
            // A key of 0 makes Write return the new Id, which links every detail row to this
            // header.
            int posting = await Write(t, "MuhasebeFisleri", "Id", 0, new()
            {
                ["No"] = numbering.Preview,
                ["SirketKodu"] = context.Company,
                ["BolumKodu"] = S(h, "BolumKodu"),
                ["Tarih"] = date,
                ["Turu"] = 1,
                ["Durumu"] = 0,
                ["Aciklama"] = Clip(description),
                ["Aciklama2"] = Clip(S(h, "Aciklama")),
                ["Aciklama3"] = title,
                ["Aciklama4"] = S(h, "No"),
                ["Aciklama5"] = S(h, "BelgeNo"),
                ["FormBaBs"] = false,
                ["EdefterBelgeNo"] = S(h, "No"),
                ["EdefterBelgeTarihi"] = date,
                ["EDefterBelgeTuru"] = 6,
                ["EDefterBelgeTuruYazi"] = "Makbuz",
                ["EdefterBelgeYok"] = false,
                ["EdefterOdemeKaydiDegil"] = true,
                ["EdefterOdemeTuru"] = 0,
                ["EdefterOdemeTuruYazi"] = "",
                ["GizliBelge"] = hidden,
                ["Kaydeden"] = actor,
                ["KayitTarihi"] = now,
                ["EkleyenKullaniciId"] = context.UserId,
                ["EkleyenKullaniciAdiSoyadi"] = actor,
                ["EklemeZamani"] = now,
                ["AsilBelgeKaydedenKullanici"] = string.IsNullOrWhiteSpace(S(h, "EkleyenKullaniciAdiSoyadi")) ? actor : S(h, "EkleyenKullaniciAdiSoyadi"),
                ["AsilBelgeKayitTarihi"] = h.GetValueOrDefault("EklemeZamani") ?? now,
                ["AsilBelgeDuzeltenKullanici"] = string.IsNullOrWhiteSpace(S(h, "DuzeltenKullaniciAdiSoyadi")) ? S(h, "EkleyenKullaniciAdiSoyadi") : S(h, "DuzeltenKullaniciAdiSoyadi"),
                ["AsilBelgeDuzeltmeTarihi"] = h.GetValueOrDefault("DuzeltmeZamani") ?? h.GetValueOrDefault("EklemeZamani"),
                ["BelgeNo"] = "",
                ["DefterCekildi"] = false,
                ["KaynakTuru"] = 1,
                ["Ozelkod"] = "",
                ["YevmiyeNo"] = -1,
                ["Tutar"] = lines.Sum(x => x.Borc)
            }, ct);
            // Rounding applies only when it is enabled, the method is 1 and a difference account
            // is configured. Each side is then rounded to two decimals per line.
            bool round = B(policy, "MuhasebelestirmeAnindaYuvarlamaYapilsin") && I(policy, "MuhasebelestirmeYuvarlamaMetodu") is 1
                && S(policy, "MuhasebelestirmeYuvarlamaFarkHesabiBorc") != "";
            foreach (MaterialPostingProjection.MuhasebeFisDetayi detail in lines)
            {
                // KaynakBelgeTuru 1 with KaynakBelgeReferans id is exactly what the duplicate
                // check before the projection searches for. GirisCikisKodu is -1 for lines with a
                // positive debit and 1 otherwise. Tutar is summed from the unrounded values.
                _ = await Write(t, "MuhasebeFisDetaylari", "Id", 0, new()
                {
                    ["FisId"] = posting,
                    ["SirketKodu"] = context.Company,
                    ["BolumKodu"] = S(h, "BolumKodu"),
                    ["Tarih"] = date,
                    ["Turu"] = 1,
                    ["Durumu"] = 0,
                    ["HesapId"] = detail.HesapId,
                    ["KarsiHesap"] = detail.KarsiHesapId,
                    ["Borc"] = round ? Math.Round(detail.Borc, 2) : detail.Borc,
                    ["Alacak"] = round ? Math.Round(detail.Alacak, 2) : detail.Alacak,
                    ["Tutar"] = detail.Borc + detail.Alacak,
                    ["GirisCikisKodu"] = detail.Borc > 0 ? -1 : 1,
                    ["Aciklama"] = Clip(detail.Aciklama + Clip(description)),
                    ["GizliBelge"] = hidden,
                    ["KayitTarihi"] = now,
                    ["KaynakBelgeReferans"] = id,
                    ["KaynakBelgeTuru"] = 1,
                    ["KayıtEden"] = actor,
                    ["MasrafMerkeziId"] = detail.MasrafMerkeziId,
                    ["ProjeKoduId"] = detail.ProjeKoduId,
                    ["DovizTuru"] = detail.DovizTuru,
                    ["DovizKuru"] = detail.DovizKuru,
                    ["DovizTutari"] = detail.DovizTutari
                }, ct);
            }
            // Re-sums what SQL actually stored and demands exact equality, which is stricter than
            // the 0.05 tolerance above. Throwing leaves the transaction uncommitted, so disposing
            // it rolls back every write.
            List<Dictionary<string, object>> check = await Rows(t, "SELECT SUM(Borc) debit,SUM(Alacak) credit FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id", ct, ("@id", posting));
            Dictionary<string, object> debit = check.Single();
            if (N(debit, "debit") != N(debit, "credit"))
            {
                throw new CardRuleException("SQL hassasiyeti dengeli fiş üretmedi; işlem geri alındı.");
            }
            // The number is consumed in the same transaction, after the balance check has passed.
            await ErpNumbering.Consume(connection, t, scope, numbering.Mode, numbering.Id, numbering.Preview, ct);
            // Sets the flag and the MuhasebeFisId link that the first snapshot check reads, so a
            // later call for the same voucher is refused.
            _ = await Write(t, "MalzemeFisleri", "Id", id, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = posting }, ct);
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 11, 1, posting, "Malzeme fişinden muhasebeleştirme · " + S(h, "No"), true, ct);
            await Log(t, "Muhasebeleştirdi", r, h, r.Lines, id, ct);
            await t.CommitAsync(ct);
            return new { id, fisId = posting };
        }
        /// <summary>
        /// "last" takes the last purchase cost. "last-entry" tries the same and falls back to the
        /// last non-purchase cost when the result is 0 or less. "fifo" passes the warehouse's
        /// AmbarKodu, or "" when warehouseId is 0 or less or the lookup finds nothing. Any other
        /// kind throws ArgumentException.
        /// </summary>
        private async Task<decimal> Cost(SqlTransaction transaction, int materialId, DateTime date, int warehouseId, string kind, CancellationToken ct)
        {
            decimal value = kind switch
            {
                "last" => await LastCost(transaction, materialId, true, date.Date.AddDays(1), ct),
                "last-entry" => await LastCost(transaction, materialId, true, date.Date.AddDays(1), ct)
                    is var purchase && purchase > 0 ? purchase
                    : await LastCost(transaction, materialId, false, date.Date.AddDays(1), ct),
                "fifo" => await ErpStockCost.Fifo(connection, transaction, context.Company, materialId, date,
                    (warehouseId > 0 ? await Lookup(transaction, "MalzemeAmbarlari", "ID", warehouseId, ct, true) : null) is { } warehouse ? S(warehouse, "AmbarKodu") : "", timeout, ct),
                _ => throw new ArgumentException("Fiyat komutu geçersiz.")
            };
            return value;
        }
        /// <summary>
        /// The cutoff is the next midnight minus one second, so a date at 14:30 yields 23:59:59 of
        /// the same day and includes all of that day's movements.
        /// </summary>
        private Task<decimal> LastCost(SqlTransaction transaction, int material, bool purchase, DateTime before, CancellationToken ct)
            => ErpStockCost.Last(connection, transaction, context.Company, material, purchase, before.AddSeconds(-1), timeout, ct);
}
