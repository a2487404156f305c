/*
 * Copies filtered slices of a fixed set of tables into session temp tables and returns a CTE
 * prefix that maps each source table name back to its temp table, so SQL appended after it reads
 * the snapshot instead of the live tables. Prepare first creates every empty temp table in one
 * batch, then fills and indexes them one at a time on the shared connection and transaction.
 * Filters come from per-table rules and default to a company match. Document lines that fail their
 * rule mark their headers as denied, and those header rows are then left out as well.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class SalesDispatchConsoleSnapshot
{
    /// <summary>
    /// Order matters: BelgeDetaylari comes before Belgeler and MalzemeFisleri, so the denied-header
    /// table is filled before their filters read it. Index is the clustered key list for each temp
    /// table.
    /// </summary>
    private static readonly (string Table, string Columns, string Index)[] Inputs =
    {
        ("Cariler","CariId,SirketKodu,Kodu,Adi,SektorKodu,Il,Ilce","CariId"),
        ("Malzemeler","MalzemeId,SirketKodu,Kodu,Adi,Kategorikodu,GrupKodu,Brm1,Turu","MalzemeId"),
        ("BelgeDetaylari","BelgeId,Turu,SirketKodu,Tarih,GirisCikisKodu,MalzemeId,Net,GenelTutar,Brut,Miktar,AnaMiktari","MalzemeId,Tarih DESC"),
        ("Belgeler","BelgeId,Turu,SirketKodu,Durumu,Tarih,No,BelgeNo,PlasiyerId,CariId,Net,DovizTuru,DovizGenelToplam","BelgeId,Turu"),
        ("MalzemeFisleri","Id,Turu,SirketKodu,Durumu,Tarih,No,BelgeNo,PlasiyerId,CariId,Net,DovizTuru,DovizGenelToplam","Id,Turu"),
        ("Siparisler","SiparisId,SirketKodu,Turu,Durumu,GerceklesmeDurumu,Tarih,CariId","SiparisId"),
        ("SiparisDetaylari","SiparisId,SirketKodu,Turu,Tarih,GirisCikisKodu,Net,AnaMiktari,GerceklesenAnaMiktar,KalemSevkIptal,MalzemeId","SiparisId"),
        ("Teklifler","Turu,SirketKodu,Durumu,Tarih,GerceklesmeDurumu","Tarih"),
        ("CariGorusmeToplantiZiyaretler","SirketKodu,Baslangic,EklemeZamani","Baslangic"),
        ("CrmMusteriGorusme","CariId,GorusZamani,Tarih","CariId"),
        ("Plasiyer","PlasiyerId,Adi","PlasiyerId"),
        ("MalzemeKategorileri","Kategorikodu,Adi","Kategorikodu"),
        ("MalzemeGruplari","SirketKodu,GrupKodu,Adi","GrupKodu")
    };
    private readonly SqlConnection connection;
    private readonly SqlTransaction transaction;
    private readonly int timeout;
    public SalesDispatchConsoleSnapshot(SqlConnection connection, SqlTransaction transaction, int timeout)
    { this.connection = connection; this.transaction = transaction; this.timeout = timeout; }
    /// <summary>
    /// Null parameter values are sent as DBNull. Each command runs inside the shared transaction
    /// with the configured timeout.
    /// </summary>
    private async Task Execute(string sql, CancellationToken ct, (string Name, object? Value)[]? parameters = null)
    { using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout }; foreach (var (name, value) in parameters ?? Array.Empty<(string Name, object? Value)>()) command.Parameters.AddWithValue(name, value ?? DBNull.Value); await command.ExecuteNonQueryAsync(ct); }
    internal async Task<string> Prepare(Dictionary<string,string> rules,(string Name,object? Value)[] parameters,CancellationToken ct, Action<string,long> measured)
    {
        // TOP(0) with INTO copies only the column shapes. All temp tables exist before any fill,
        // so the NOT EXISTS filter below can refer to #SDC_DeniedHeaders.
        await Execute(string.Join(";\n", Inputs.Select(x=>$"SELECT TOP(0) {string.Join(',', x.Columns.Split(',').Select(Quote))} INTO #SDC_{x.Table} FROM dbo.[{x.Table}] s"))+";CREATE TABLE #SDC_DeniedHeaders(BelgeId int,Turu int);CREATE CLUSTERED INDEX IX_SDC_Denied ON #SDC_DeniedHeaders(BelgeId,Turu);",ct);
        foreach (var input in Inputs)
        {
            var started = Stopwatch.StartNew();
            // A rule replaces the default company filter entirely. It is raw SQL over the alias s
            // and may use @company, @from and @until from parameters.
            var where = rules.GetValueOrDefault(input.Table, "s.SirketKodu=@company");
            if (input.Table is "Belgeler" or "MalzemeFisleri" or "Teklifler") where += " AND s.Tarih>=@from AND s.Tarih<@until";
            if (input.Table is "Belgeler" or "MalzemeFisleri") where += " AND NOT EXISTS(SELECT 1 FROM #SDC_DeniedHeaders denied WHERE denied.BelgeId=s." + (input.Table=="Belgeler"?"BelgeId":"Id") + " AND denied.Turu=s.Turu)";
            try {
                // Any (BelgeId,Turu) with at least one company line that fails the line filter is
                // recorded, so the later header copies drop the whole document instead of keeping
                // it with some lines missing.
                if (input.Table == "BelgeDetaylari") await Execute("INSERT #SDC_DeniedHeaders SELECT DISTINCT s.BelgeId,s.Turu FROM dbo.BelgeDetaylari s WHERE s.SirketKodu=@company AND NOT(" + where + ")", ct, parameters);
                await Execute($"INSERT #SDC_{input.Table}({input.Columns}) SELECT {string.Join(',', input.Columns.Split(',').Select(c=>"s."+c))} FROM dbo.[{input.Table}] s WHERE {where}; CREATE CLUSTERED INDEX IX_SDC_{input.Table} ON #SDC_{input.Table}({input.Index});" + (input.Table=="BelgeDetaylari"?"CREATE INDEX IX_SDC_DocumentLines ON #SDC_BelgeDetaylari(BelgeId,Turu) INCLUDE(GirisCikisKodu,Net,GenelTutar,Brut,Miktar,SirketKodu);":""), ct, parameters);
            } finally { measured?.Invoke("Prepare:" + input.Table, started.ElapsedMilliseconds); }
        }
        // Each CTE shadows a real table name, for example [Cariler] AS (SELECT * FROM
        // #SDC_Cariler), so a query written against table names reads the snapshot.
        return "WITH " + string.Join(",\n", Inputs.Select(x=>$"[{x.Table}] AS (SELECT * FROM #SDC_{x.Table})")) + "\n";
    }
    /// <summary>
    /// Adding 0 turns the column into an expression, so SELECT INTO does not carry its IDENTITY
    /// property to the temp table and the later explicit-column INSERT can supply the values.
    /// </summary>
    internal static string Quote(string column)=>column is "CariId" or "MalzemeId" or "BelgeId" or "Id" or "SiparisId" or "PlasiyerId"
        ? $"(s.{column}+0) AS [{column}]" : "s." + column;
}
