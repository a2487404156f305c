/*
 * Turns a product tree into a work order inside the caller's transaction. It inserts the header
 * and numbers it with its own Id, then copies each top-level tree operation with a resolved
 * machine and station. It opens a subcontract tracking row for each subcontracted operation, and
 * copies each component scaled by the order quantities. Every write goes through Write, which
 * validates the values against the table's schema first. Reads take HOLDLOCK so source rows stay
 * fixed until the transaction ends, and machine and station lookups are limited to the context
 * company.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Globalization;

namespace BrivoVel.Server;

internal sealed class ProductTreeWorkOrderWriter(SqlConnection connection,
    ProductTreeWorkContext context, int timeout)
{
    /// <summary>
    /// Reads the table schema and validates the values, in insert mode when id is 0, before
    /// writing; Create uses the value returned for an insert as the new row's Id.
    /// </summary>
    async Task<int> Write(SqlTransaction t, string table, int id,
        Dictionary<string, object?> values, CancellationToken ct)
        {
            var s = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
            SqlRecordSchema.Validate(s, values, id == 0);
            return await SqlRecordWriter.Write(connection, t, table, "Id",
                id, values, timeout, ct);
        }
    /// <summary>
    /// h supplies the header columns and the order quantities, and tree must carry Id and may carry
    /// AmbarId. strictDetails turns ambiguous or missing source data into 409 errors instead of
    /// defaults.
    /// </summary>
    internal async Task<int> Create(SqlTransaction t,
        Dictionary<string, object?> h, Dictionary<string, object?> tree,
        Func<int, Task> validateMaterial, bool strictDetails,
        CancellationToken ct)
        {
        // The header date is read before the insert and stamped onto every operation row.
        var date = h.GetValueOrDefault("Tarih");
        var id = await Write(t, "UrunAgacIsemirleri", 0, h, ct);
        // A second write is needed because No is the generated Id, which is known only after the
        // insert; for example, Id 57 gives No "57".
        await Write(t, "UrunAgacIsemirleri", id,
            new() { ["No"] = id.ToString(CultureInfo.InvariantCulture) }, ct);
        // Only operations on the tree itself (AgacDetayId 0 with a real OperasyonId) are copied,
        // in source Id order.
        foreach (var o in await Rows(t,
            """
            SELECT o.*,op.Id OperationId,op.SirketKodu OperationCompany
            FROM dbo.UrunAgacOperasyonlari o WITH(HOLDLOCK)
            JOIN dbo.UretimOperasyonlari op WITH(HOLDLOCK)
                ON op.Id=o.OperasyonId
            WHERE o.[Agacıd]=@tree AND o.OperasyonId>0 AND o.AgacDetayId=0
            ORDER BY o.Id
            """, ct,
            ("@tree", I(tree, "Id"))))
            {
            // An operation owned by another company is rejected, while an operation with an empty
            // company code passes.
            if (S(o, "OperationCompany") != ""
                && S(o, "OperationCompany") != context.Company)
                throw new ErpAccessDeniedException();
            var machine = I(o, "OzelMakineId");
            // When the tree operation names no machine, it falls back to the operation's machine
            // links with SiraNo 1.
            if (machine == 0)
            {
                var links = await Rows(t,
                    """
                    SELECT MakineTezgahId
                    FROM dbo.UretimOperasyonMakineTezgahBaglanti WITH(HOLDLOCK)
                    WHERE OperasyonId=@id AND SiraNo=1
                    """, ct,
                    ("@id", I(o, "OperationId")));
                // In strict mode several rank-1 links count as ambiguous and abort the work order.
                // Otherwise the first returned row wins, and no link leaves machine 0.
                if (strictDetails && links.Count > 1)
                    throw new CardRuleException(
                        "Operasyonun ana makine seçimi belirsiz.", 409);
                machine = links.Count == 0 ? 0 : I(links[0], "MakineTezgahId");
            }
            // Strict mode starts from station 0 and lenient mode from null. The tree operation's
            // station beats the machine's station, which beats this default.
            int? station = strictDetails ? 0 : null;
            if (machine > 0)
            {
                // Ref also proves the machine belongs to the context company and throws access
                // denied otherwise.
                var selected = await Ref("Makineler", "Id", machine, t, ct);
                if (I(selected, "IsIstasyonId") > 0) station = I(selected, "IsIstasyonId");
            }
            if (I(o, "IsIstasyonId") > 0) station = I(o, "IsIstasyonId");
            // A null station compares false here, so only a positive station is checked against
            // the company.
            if (station > 0) await Ref("IsIstasyonlari", "Id", station.Value, t, ct);
            // The new operation row's Id labels its subcontract tracking row.
            var label = await Write(t, "UrunAgacIsemirleriOperasyonlari", 0,
                new()
                {
                    ["OperasyonId"] = I(o, "OperationId"),
                    ["PlanlananMakineId"] = machine,
                    ["PlanlananIstasyonId"] = station,
                    ["OzelMakineId"] = o.GetValueOrDefault("OzelMakineId"),
                    ["OzelMakine"] = o.GetValueOrDefault("OzelMakine"),
                    ["UrunAgaciIsEmriId"] = id, ["Tarih"] = date,
                    ["UrunAgaciId"] = I(tree, "Id"),
                    ["IslemSuresiDk"] = o.GetValueOrDefault("BirimIslemSuresiDk"),
                    ["HazirlikSuresiDk"] = o.GetValueOrDefault("HazirlikSuresiDk"),
                    ["Fason"] = o.GetValueOrDefault("Fason"),
                    ["Aciklama"] = o.GetValueOrDefault("Aciklama"),
                    ["SiraNo"] = o.GetValueOrDefault("SiraNo"),
                    ["Tamamlandi"] = false,
                    ["SirketKodu"] = context.Company
                }, ct);
            // Only a boxed true matches, so a null or false Fason skips tracking. No joins the
            // order and operation ids, so order 57 and operation 210 give "57_210", and the
            // quantities and unit come from the header.
            if (o.GetValueOrDefault("Fason") is true)
                await Write(t, "FasonTakibi", 0, new()
                {
                    ["No"] = id + "_" + label, ["MalzemeId"] = I(h, "MalzemeId"),
                    ["OperasyonId"] = I(o, "OperationId"), ["CariId"] = 0,
                    ["Durumu"] = 0, ["DurumYazi"] = "Bekliyor",
                    ["AnaMiktar"] = N(h, "AnaMiktari"),
                    ["Miktar"] = N(h, "Miktar"),
                    ["BirimSira"] = I(h, "BrmSira"), ["Birim"] = S(h, "Brm"),
                    ["BirimCarpan"] = N(h, "BrmCarpani"),
                    ["SirketKodu"] = context.Company,
                    ["BolumKodu"] = context.Department,
                    ["Ekleyen"] = context.Login,
                    ["EkleyenAdiSoyadi"] = context.UserName + " · Web App",
                    ["EklemeTarihi"] = DateTime.Now, ["DovizTuru"] = 1,
                    ["DovizliBirimFiyat"] = 0m, ["AnaUrunAgaciIsEmriId"] = id,
                    ["AnaUrunAgaciIsEmriIdOperasyonId"] = label,
                    ["AmbarId"] = tree.GetValueOrDefault("AmbarId"), ["Aciklama"] = ""
                }, ct);
            }
        // Every component row of the tree is copied; the material check is left to the caller's
        // callback.
        foreach (var d in await Rows(t,
            "SELECT * FROM dbo.UrunAgaciDetaylari WITH(HOLDLOCK) WHERE AgacId=@tree",
            ct, ("@tree", I(tree, "Id"))))
        {
            // Strict mode refuses a component without a gross quantity, while lenient mode copies
            // it with null quantities.
            if (strictDetails && d.GetValueOrDefault("BrutMiktar") is null)
                throw new CardRuleException(
                    "Ürün ağacı bileşeninin brüt miktarı eksik.", 409);
            if (I(d, "MalzemeId") > 0) await validateMaterial(I(d, "MalzemeId"));
            // The per-unit gross amount is scaled by the order: BrutMiktar 2.5 with a header
            // Miktar of 4 gives Miktar 10, and AnaMiktari is scaled the same way.
            await Write(t, "UrunAgacIsemirDetaylari", 0, new()
            {
                ["UrunAgaciIsEmriId"] = id, ["UrunAgaciId"] = I(tree, "Id"),
                ["Aciklama"] = d.GetValueOrDefault("Aciklama"),
                ["MalzemeId"] = d.GetValueOrDefault("MalzemeId"),
                ["AnaMiktari"] = d.GetValueOrDefault("BrutMiktar") is null
                    ? null : N(d, "BrutMiktar") * N(h, "AnaMiktari"),
                ["Miktar"] = d.GetValueOrDefault("BrutMiktar") is null
                    ? null : N(d, "BrutMiktar") * N(h, "Miktar"),
                ["BrmSira"] = d.GetValueOrDefault("BrmSira"),
                ["BrmCarpani"] = d.GetValueOrDefault("BrmCarpan"),
                ["KaliteKontrolId"] = d.GetValueOrDefault("KaliteKontrolId"),
                ["TuketimOperasyonId"] = d.GetValueOrDefault("TuketimOperasyonId"),
                ["AmbarKodu"] = d.GetValueOrDefault("AmbarKodu")
            }, ct);
        }

        // The caller's transaction decides whether the header, operations, tracking rows and
        // components commit together.
        return id;
        }
    static int I(IReadOnlyDictionary<string, object?> r,string k)=>
        Convert.ToInt32(r.GetValueOrDefault(k)??0,CultureInfo.InvariantCulture);
    static decimal N(IReadOnlyDictionary<string, object?> r,string k)=>
        Convert.ToDecimal(r.GetValueOrDefault(k)??0,CultureInfo.InvariantCulture);
    static string S(IReadOnlyDictionary<string, object?> r,string k)=>
        Convert.ToString(r.GetValueOrDefault(k),CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// Every read runs on the shared connection and the caller's transaction with the configured
    /// timeout.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction t,string sql,
        CancellationToken ct,params (string,object?)[] args)=>
        SqlRowReader.Read(connection,t,sql,timeout,ct,args);
    /// <summary>
    /// Loads one company-scoped row by key. No row throws access denied, and more than one row
    /// makes SingleOrDefault throw. Table and key are bracketed into the SQL text, so callers pass
    /// fixed names.
    /// </summary>
    async Task<Dictionary<string, object?>> Ref(string table,string key,int id,
        SqlTransaction t,CancellationToken ct)=>
        (await Rows(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@company",ct,
            ("@id",id),("@company",context.Company))).SingleOrDefault()??
        throw new ErpAccessDeniedException();
}
