/*
 * Builds a list of upcoming payment rows from several source tables inside one serializable
 * transaction, and turns each row into a name-keyed dictionary. Read validates the request and
 * then runs one SQL query for each selected payment type. For each query, the shared scope
 * supplies a filter for every table placeholder, and the shared currency table fills in the
 * currency code and rate. Report mode takes the request's types and recomputes amounts. Any other
 * mode reads only the planned-payment detail source and keeps the stored amounts.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed class PaymentReportStore
{
    /// <summary>
    /// Shared with the planning store. Read starts its transaction on this connection, so the
    /// connection must already be open.
    /// </summary>
    private SqlConnection connection;
    private readonly PaymentPlanningStore store;

    /// <summary>
    /// The planning store is built over the same connection, so its queries can run inside the
    /// transaction Read passes to it.
    /// </summary>
    public PaymentReportStore(SqlConnection c, int timeout, PaymentPlanningContext context)
    {
        connection = c;
        store = new(connection, timeout, context);
    }

    internal async Task<List<PaymentReportRow>> Read(PaymentReportRequest request, CancellationToken ct)
    {
        // Validation runs before a transaction is opened, so a rejected request leaves nothing to
        // roll back.
        PaymentPlanningRules.Validate(request);
        // The transaction is committed only after every source has been read. An exception skips
        // the commit, and the finally block disposes the uncommitted transaction.
        var t = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var scope = store.Scope(t);
            var result = new List<PaymentReportRow>();
            // Outside report mode, only the source at position 6 of the type list is read,
            // whatever the request lists.
            IReadOnlyList<string> selected = request.Mode == "report" ? request.Types : new[] { PaymentPlanningRules.Types[6] };
            // Each currency type comes with the company's latest buying rate, or 1 when it has
            // none. Lines whose type is missing here get no rate and no code from this table.
            var rates = await store.Rows(t, "SELECT d.DovizTuru,d.MerkezBankasıKodu,d.Aciklama,COALESCE((SELECT TOP(1) k.AlisKuru FROM dbo.DovizKurlari k WHERE k.DovizTuru=d.DovizTuru AND k.SirketKodu=@company ORDER BY k.Tarih DESC),1) Rate FROM dbo.Dovizturleri d", ct);
            // Local helper shared by every case below. It swaps each "{alias}" placeholder in the
            // SQL for the scope's filter on that table, runs the query, and appends one mapped row
            // per result.
            async Task SourceRows(string kind, string sql, params (string Table, string Alias, bool Detay)[] tables)
            {
                foreach (var item in tables)
                    sql = sql.Replace("{" + item.Alias + "}", await scope.Where(item.Table, item.Alias, ct, item.Detay));
                // The upper bound is the day after To's date, used with "<". A To value on the
                // 15th at 14:30 gives midnight starting the 16th, so the whole 15th is included.
                var items = await store.Rows(t, sql, ct, ("@from", request.From.Date), ("@until", request.To.Date.AddDays(1)));
                foreach (var row in items)
                {
                    // A missing or null column counts as 0.
                    decimal Whole(string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
                    string Text(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
                    int type = (int)Whole("DovizTuru");
                    var rate = rates.FirstOrDefault(r => Convert.ToInt32(r["DovizTuru"]) == type);
                    decimal? dollar = row.GetValueOrDefault("DovizTutar") is null ? null : Convert.ToDecimal(row["DovizTutar"]);
                    // Only for the source at position 5, and only for a foreign type with no
                    // foreign amount but a positive stored rate, the foreign amount is derived.
                    // For example, Tutar 3000 and DovizKuru 30 give 100.
                    if (kind == PaymentPlanningRules.Types[5] && type > 1 && dollar.GetValueOrDefault() == 0 && Whole("DovizKuru") > 0) dollar = Whole("Tutar") / Whole("DovizKuru");
                    var (tryValue, foreignValue, itemRate) = PaymentPlanningRules.Currency(type, Whole("Tutar"), dollar, Convert.ToDecimal(rate?.GetValueOrDefault("Rate") ?? 1));
                    // Outside report mode, the stored amount, foreign amount and rate replace what
                    // Currency returned.
                    if (request.Mode != "report") (tryValue, foreignValue, itemRate) = (Whole("Tutar"), Whole("DovizTutar"), Whole("DovizKuru"));
                    string? code = rate?.GetValueOrDefault("MerkezBankasıKodu") is null ? null : Convert.ToString(rate["MerkezBankasıKodu"]);
                    // "&&" binds tighter than "||". In report mode a blank code falls back to the
                    // description or the type number; in any mode a null code does.
                    if (request.Mode == "report" && string.IsNullOrWhiteSpace(code) || code is null) code = Convert.ToString(rate?.GetValueOrDefault("Aciklama")) ?? type.ToString();
                    // In report mode, types 0 and 1 are always labelled TRY.
                    if (request.Mode == "report" && type <= 1) code = "TRY";
                    if (request.Mode != "report" && row.GetValueOrDefault("DovizTuru") is null) code = "";
                    string description = Text("Aciklama");
                    // Cheque-style rows join the series number, bank and description with " | "
                    // and skip blank parts. SeriNo " A1 ", a blank Banka and Aciklama "x" give
                    // "Seri No: A1 | x".
                    if (kind == PaymentPlanningRules.Types[0])
                        description = string.Join(" | ", new[] { string.IsNullOrWhiteSpace(Text("SeriNo")) ? null : "Seri No: " + Text("SeriNo").Trim(), string.IsNullOrWhiteSpace(Text("Banka")) ? null : "Banka: " + Text("Banka").Trim(), string.IsNullOrWhiteSpace(description) ? null : description.Trim() }.Where(v => v is not null));
                    // Every query must return a Vade column. Indexing throws when it is missing.
                    var date = Convert.ToDateTime(row["Vade"]);
                    // Report mode keeps the time of day, while the other mode truncates to the
                    // date.
                    result.Add(new(request.Mode == "report" ? date : date.Date, kind, Text("Kayit"), description, Text("No"), tryValue,
                        foreignValue, code, itemRate, "Detay", (int)Whole("FisId"),
                        Text("CariKodu"), Text("FisAciklama"), 1, 0));
                }
            }
            foreach (string selectedType in selected)
            {
                // A type name not in the list gives -1, which matches no case, so that type adds
                // no rows.
                int index = Array.IndexOf(PaymentPlanningRules.Types, selectedType);
                switch (index)
                {
                    // The first source uses Cekler and the fourth uses Senetler. Only the first
                    // also selects series number and bank.
                    case 0:
                    case 3:
                    {
                        string table = index == 0 ? "Cekler" : "Senetler";
                        string columns = index == 0 ? "x.Aciklama,x.SeriNo,x.Banka" : "x.Aciklama";
                        // "{{x}}" in the interpolated string yields the literal "{x}" placeholder,
                        // which SourceRows replaces.
                        await SourceRows(selectedType, $"SELECT x.Vade,x.Tutar,x.DovizTutari DovizTutar,x.DovizTuru,x.No,{columns},c.Adi Kayit FROM dbo.{table} x LEFT JOIN dbo.Cariler c ON c.CariId=x.VerilenCariId AND c.SirketKodu=@company WHERE {{x}} AND x.Tur=2 AND x.Durumu IN(0,1,2,3) AND x.Vade>=@from AND x.Vade<@until", (table,"x",false));
                        break;
                    }
                    case 1:
                        // Card spending installments with an unpaid remainder. Rows with no card
                        // skip the card filter, through the "k.Id IS NULL" branch.
                        await SourceRows(selectedType, """
                            SELECT d.Vade,COALESCE(d.Tutar,0)-COALESCE(d.OdenenTutar,0) Tutar,f.DovizTuru,
                            COALESCE(NULLIF(f.No,''),CONVERT(nvarchar(100),d.TaksitNo),'') No,
                            CONCAT(CASE WHEN NULLIF(c.Adi,'') IS NOT NULL THEN c.Adi+CASE WHEN NULLIF(d.Aciklama,'') IS NOT NULL THEN N' - ' ELSE '' END ELSE '' END,d.Aciklama) Aciklama,
                            CASE WHEN NULLIF(k.KartAdi,'') IS NULL THEN '' ELSE k.KartAdi+CASE WHEN NULLIF(k.KartSon4No,'') IS NULL THEN '' ELSE ' ('+k.KartSon4No+')' END END Kayit
                            FROM dbo.KrediKartHarcamaDetay d JOIN dbo.KrediKartHarcama f ON f.HarcamaId=d.HarcamaId
                            LEFT JOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company
                            WHERE {f} AND {d} AND (k.Id IS NULL OR ({k})) AND d.Vade>=@from AND d.Vade<@until AND ISNULL(d.Odendi,0)=0 AND d.KesinlesmisOdemeId IS NULL AND COALESCE(d.Tutar,0)>COALESCE(d.OdenenTutar,0)
                            """, ("KrediKartHarcama","f",false),("KrediKartHarcamaDetay","d",true),("KrediKartlari","k",false));
                        break;
                    case 2:
                        // Settled card payments always report currency type 1.
                        await SourceRows(selectedType, "SELECT o.Vade,o.KesinlesmisTutar Tutar,1 DovizTuru,CONVERT(nvarchar(100),o.Id) No,N'Kesinleşen ödeme' Aciklama,k.KartAdi+CASE WHEN NULLIF(k.KartSon4No,'') IS NULL THEN '' ELSE ' ('+k.KartSon4No+')' END Kayit FROM dbo.KrediKartiKesinlesmisOdemeler o JOIN dbo.KrediKartlari k ON k.Id=o.KartId WHERE {k} AND {o} AND o.Vade>=@from AND o.Vade<@until AND o.KesinlesmisTutar>0", ("KrediKartlari","k",false),("KrediKartiKesinlesmisOdemeler","o",true));
                        break;
                    case 4:
                        // Loan installments: the unpaid remainder goes to Tutar for loans of type
                        // 1 or below, or with no type, and to DovizTutar otherwise.
                        await SourceRows(selectedType, "SELECT p.Vade,CASE WHEN ISNULL(k.DovizTuru,0)<=1 THEN COALESCE(p.TaksitTutari,0)-COALESCE(p.OdenenTutar,0) ELSE 0 END Tutar,\nCASE WHEN k.DovizTuru>1 THEN COALESCE(p.TaksitTutari,0)-COALESCE(p.OdenenTutar,0) END DovizTutar,k.DovizTuru,\nCOALESCE(CONVERT(nvarchar(100),p.TaksitNo),k.No) No,p.Aciklama,COALESCE(NULLIF(k.Aciklama,''),k.No) Kayit\nFROM dbo.KrediOdemePlani p JOIN dbo.Kredi k ON k.Id=p.KrediId WHERE {p} AND {k} AND p.Vade>=@from AND p.Vade<@until AND COALESCE(p.OdenenTutar,0)<COALESCE(p.TaksitTutari,0)", ("KrediOdemePlani","p",false),("Kredi","k",false));
                        break;
                    case 5:
                        // Account movements marked for payment are dated by their planned payment
                        // date. Those whose document is marked paid are excluded.
                        await SourceRows(selectedType, "SELECT h.OdemePlanlananTarih Vade,h.AcikTutar Tutar,h.DovizTutar,h.DovizKuru,\nh.DovizTuru,h.No,h.Aciklama,c.Adi Kayit FROM dbo.CariHareketleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company\nWHERE {h} AND h.OdemePlanlandi=1 AND h.Alacak>0 AND h.AcikTutar>0 AND h.OdemePlanlananTarih>=@from AND h.OdemePlanlananTarih<@until AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler b WHERE b.BelgeId=h.HareketBelgeId AND b.SirketKodu=@company AND b.Odendi=1)", ("CariHareketleri","h",false));
                        break;
                    case 6:
                        // Planned payment details keep every detail column and arrive sorted by
                        // due date, slip and detail.
                        await SourceRows(selectedType, "SELECT d.*,f.Id FisId,CONVERT(nvarchar(100),f.Id) No,f.Aciklama FisAciklama,c.Kodu CariKodu,c.Adi Kayit FROM dbo.PlanliOdemeDetayi d JOIN dbo.PlanliOdemeFisi f ON f.Id=d.PlanliOdemeFisId LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE {f} AND {d} AND d.Vade>=@from AND d.Vade<@until ORDER BY d.Vade,f.Id,d.Id", ("PlanliOdemeFisi","f",false),("PlanliOdemeDetayi","d",true));
                        break;
                    case 7:
                        await SourceRows(selectedType, "SELECT o.Tarih Vade,o.Odeme Tutar,o.DovizTutari DovizTutar,o.DovizTuru,o.Grup No,COALESCE(NULLIF(o.Aciklama,''),o.Subject) Kayit,o.Description Aciklama FROM dbo.DigerOdemeVeAlacaklar o WHERE {o} AND o.Tarih>=@from AND o.Tarih<@until AND o.Odeme>0", ("DigerOdemeVeAlacaklar","o",false));
                        break;
                }
            }
            // Rows come back in the order of the selected types. Within a type they keep query
            // order, since nothing sorts them here.
            await t.CommitAsync(ct); return result;
        }
        finally { t.Dispose(); }
    }
    /// <summary>
    /// Derived fields follow the row's own fields. A null Vade gives a null AyAdi, an empty
    /// HaftaAdi, a null AySira and a HaftaSira of 0. AySira is year*100+month, so month 3 of year Y
    /// becomes Y*100+3 and sorts chronologically.
    /// </summary>
    internal static Dictionary<string, object?> Serialize(PaymentReportRow r) => PaymentPlanningStore.Exact(new() {
        ["Vade"] = r.Vade,
        ["OdemeTuru"] = r.OdemeTuru, ["Kayit"] = r.Kayit, ["CariKodu"] = r.CariKodu, ["Aciklama"] = r.Aciklama,
        ["No"] = r.No, ["TryTutar"] = r.TryTutar, ["DovizTutar"] = r.DovizTutar,
        ["DovizTuruYazi"] = r.DovizTuruYazi, ["DovizKuru"] = r.DovizKuru, ["SatirTipi"] = r.SatirTipi,
        ["FisId"] = r.FisId, ["FisAciklama"] = r.FisAciklama, ["KayitSayisi"] = r.KayitSayisi, ["Sira"] = r.Sira,
        ["AyAdi"] = r.Vade?.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
        ["HaftaAdi"] = r.Vade is { } d ? $"Hafta {PaymentPlanningRules.Week(d)} ({PaymentPlanningRules.WeekStart(d):dd.MM} - {PaymentPlanningRules.WeekStart(d).AddDays(6):dd.MM.yyyy})" : "",
        ["AySira"] = r.Vade is { } month ? month.Year*100 + month.Month : null,
        ["HaftaSira"] = r.Vade is { } date ? PaymentPlanningRules.WeekOrder(date) : 0 });
}
