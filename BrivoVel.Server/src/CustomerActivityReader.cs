/*
 * Gathers a customer's activity rows from several optional ERP tables into a shared event list.
 * Append first renames the events already in the list. Then, for each source table, it checks that
 * the table exists and, for some sources, that the customer id is unique across companies. It
 * reads the rows through ReadOptional and tags each one with a label and a kind. A missing table
 * or column becomes a warning text, not a failure. At the end every event gets the customer's name
 * as its location.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class CustomerActivityReader
{
    /// <summary>
    /// The filter catches an error only when every entry in it is SQL Server 207 (invalid column
    /// name) or 208 (invalid object name). In that case a warning is added and an empty list is
    /// returned, so one schema gap does not abort the whole read. Any other SQL error propagates.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> ReadOptional(SqlConnection connection, SqlTransaction tx,
        string company, int id, int timeout, string kind, string sql, List<string> warnings, CancellationToken ct)
    {
        try { return await SqlRowReader.Read(connection, tx, sql, timeout, ct, ("@company", company), ("@id", id)); }
        catch (SqlException exception) when (exception.Errors.Cast<SqlError>().All(error
            => error.Number is 207 or 208))
        {
            warnings.Add(kind + " kayıtları okunamadı (SQL " + exception.Number + "). Bu bölümün verileri eksik; diğer inceleme bilgileri gösteriliyor.");
            return new List<Dictionary<string, object?>>();
        }
    }
    internal static async Task Append(SqlConnection connection, SqlTransaction tx, string company, int id,
        int timeout, List<Dictionary<string, object?>> events, List<string> warnings, CancellationToken ct)
    {
        async Task<List<Dictionary<string, object?>>> read(string sql) => await SqlRowReader.Read(connection, tx, sql, timeout, ct, ("@company", company), ("@id", id));
        async Task modul(string table, string kind, int label, string sql, bool globalCustomer = false)
        {
            // OBJECT_ID with type U gives no id when no user table has that name; a null id skips
            // the source with a warning.
            var exists = await read("SELECT OBJECT_ID(N'dbo." + table + "',N'U') id");
            if (exists[0]["id"] is null) { warnings.Add(kind + " tablosu bulunamadı; aktivite kayıtları okunamadı."); return; }
            // Queries marked globalCustomer do not filter on SirketKodu. If the same CariId also
            // exists under another company, the rows cannot be tied to this company, so the whole
            // source is skipped.
            if (globalCustomer)
            {
                var owners = await read("SELECT COUNT(*) n FROM dbo.Cariler WHERE CariId=@id AND SirketKodu<>@company");
                if (Convert.ToInt32(owners[0]["n"]) > 0)
                {
                    warnings.Add(kind + " kayıtlarının şirket kapsamı belirlenemedi; bu aktiviteler gösterilmedi.");
                    return;
                }
            }
            // Without the meeting table the join would fail, so the query falls back to actions
            // linked directly by CariId.
            if (table == "CrmGorusmeAksiyon")
            {
                var child = await read("SELECT OBJECT_ID(N'dbo.CrmMusteriGorusme',N'U') id");
                if (child[0]["id"] is null)
                {
                    warnings.Add("Aksiyonların bağlı görüşme tablosu bulunamadı; yalnız doğrudan cari bağlantıları okundu.");
                    sql = "SELECT Id sourceId,Tarih start,Tarih [end],N'Aksiyon · '+COALESCE(CONVERT(nvarchar(max),AksiyonTipi),N'') subject,Aciklama description FROM dbo.CrmGorusmeAksiyon WHERE CariId=@id";
                }
            }
            foreach (var row in await ReadOptional(connection, tx, company, id, timeout, kind, sql, warnings, ct))
            { row["label"] = label; row["kind"] = kind; events.Add(row); }
        }
        // This runs before any source is read, so it renames only the caller's events, by label: 1
        // gives Sipariş, 2 gives Ziyaret, and any other value, such as 3, gives Tahsilat.
        foreach (var item in events)
            item["kind"] = Convert.ToInt32(item["label"]) switch { 1 => "Sipariş", 2 => "Ziyaret", _ => "Tahsilat" };
        await modul("Teklifler", "Teklif", 4, @"SELECT TeklifId sourceId,Tarih start,Tarih [end],N'Teklif · '+COALESCE(CONVERT(nvarchar(max),No),N'') subject,Aciklama description,GenelToplam amount
FROM dbo.Teklifler WHERE SirketKodu=@company AND CariId=@id AND Durumu=0");
        await modul("MalzemeFisleri", "İrsaliye", 5, @"SELECT Id sourceId,Tarih start,Tarih [end],N'İrsaliye · '+COALESCE(CONVERT(nvarchar(max),No),N'') subject,Aciklama description,GenelToplam amount
FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND Turu IN(13,17,18)");
        // Meetings reuse label 2, the same label as visits, and an open-ended meeting uses its
        // start as its end.
        await modul("CariGorusmeToplantiZiyaretler", "Görüşme / Ziyaret", 2, @"SELECT Id sourceId,Baslangic start,COALESCE(Bitis,Baslangic) [end],COALESCE(CONVERT(nvarchar(max),TuruYazi),N'Görüşme / Ziyaret')+N' · '+COALESCE(CONVERT(nvarchar(max),Konu),N'') subject,GorusmeNotlari description
FROM dbo.CariGorusmeToplantiZiyaretler WHERE SirketKodu=@company AND CariId=@id");
        await modul("CrmGorusmeAksiyon", "Aksiyon", 6, @"SELECT A.Id sourceId,A.Tarih start,A.Tarih [end],N'Aksiyon · '+COALESCE(CONVERT(nvarchar(max),A.AksiyonTipi),N'') subject,A.Aciklama description
FROM dbo.CrmGorusmeAksiyon A
LEFT JOIN dbo.CrmMusteriGorusme G ON G.Id=A.CrmGorusmeId
WHERE COALESCE(A.CariId,G.CariId)=@id",
            globalCustomer: true);
        // Opportunities have no date here, so start and end are typed NULLs.
        await modul("CrmFirsatlar", "Fırsat", 7, @"SELECT Id sourceId,CAST(NULL AS datetime) start,CAST(NULL AS datetime) [end],N'Fırsat · '+COALESCE(CONVERT(nvarchar(max),[FırsatKonusu]),N'') subject,Detay description,HedefCiro amount
FROM dbo.CrmFirsatlar WHERE CariHesapId=@id",
            globalCustomer: true);
        var company2 = await read("SELECT Adi name FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id");
        // Every event gets the location, including the caller's events.
        foreach (var item in events) item["location"] = company2[0]["name"];
    }
}
