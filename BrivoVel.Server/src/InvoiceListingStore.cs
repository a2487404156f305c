/*
 * Lists invoices joined to their customer cards, in one of two shapes chosen by the filter's
 * program: a wide report or a narrower detail listing. Configure turns a filter and the caller's
 * customer access into SQL text and parameters. Read runs that command inside a serializable
 * transaction and collects the rows into a table, with a cap on the row count. Options builds the
 * choice lists under the keys "groups", "usages", "sectors" and "salespeople", the same keys
 * Configure uses for its optional filter parameters.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class InvoiceListingStore
{
 private readonly SqlConnection c;
 private readonly string company;
 private readonly int timeout;
 private readonly CustomerAccess access;
 /// <summary>
 /// When false, Read sets cost and profit to zero on every report row.
 /// </summary>
 private readonly bool administrator;
 public InvoiceListingStore(SqlConnection connection,string company,int timeout,CustomerAccess access,bool administrator=false)
 { c=connection;this.company=company;this.timeout=timeout;this.access=access;this.administrator=administrator; }
 /// <summary>
 /// Limits cards to active ones (Aktif=1) and to CardScope's condition for the given access. It is
 /// called with the same command whose text it will become part of.
 /// </summary>
 internal static string Scope(SqlCommand q,CustomerAccess access)=>"CAR.Aktif=1 AND "+CustomerOpenAccountsStore.CardScope(q,access);
 internal static void Configure(SqlCommand q, InvoiceListingFilter f, CustomerAccess access, string company)
 {
  InvoiceListingRules.Validate(f);q.Parameters.AddWithValue("@company",company);
  var scope=Scope(q,access);
  // Skips a null or empty list, so leaving a list out means no filter on that card column.
  // Otherwise the list is sent as one JSON parameter, e.g. Groups ["A","B"] gives
  // @groups='["A","B"]' and CAR.[GrupKodu] IN(SELECT value FROM OPENJSON(@groups)). The column
  // names come only from the constant calls below.
  void Add(string field,object? values,string key)
  {
   if(values is null||JsonSerializer.Serialize(values)=="[]")return;
   q.Parameters.AddWithValue("@"+key,JsonSerializer.Serialize(values));scope+=$" AND CAR.[{field}] IN(SELECT value FROM OPENJSON(@{key}))";
  }
  Add("GrupKodu",f.Groups,"groups");Add("KullanimTuru",f.Usages,"usages");Add("SektorKodu",f.Sectors,"sectors");Add("PlasiyerId",f.Salespeople,"salespeople");
  // A null department list counts as empty. Unlike the lists above, it is always applied: '[]'
  // makes OPENJSON return no rows, so the query returns nothing.
  var departments=f.Departments??[];
  // A restricted caller may only ask for departments in their own access list.
  if(!access.Unrestricted&&departments.Any(d=>!access.Departments.Contains(d)))throw new ErpAccessDeniedException();
  q.Parameters.AddWithValue("@departments",JsonSerializer.Serialize(departments));
  // @from is midnight at the start of the From day. @end comes from ReportPrintRules.End and is
  // matched inclusively (b.Tarih<=@end).
  q.Parameters.Add("@from",SqlDbType.DateTime2).Value=f.From.ToDateTime(TimeOnly.MinValue);q.Parameters.Add("@end",SqlDbType.DateTime2).Value=ReportPrintRules.End(f.To);
  // Codes are trimmed. An empty code turns off that bound in the WHERE clause, so blank edges mean
  // no limit.
  q.Parameters.AddWithValue("@codeFrom",f.CodeFrom.Trim());
  q.Parameters.AddWithValue("@codeTo",f.CodeTo.Trim());
  // "hidden" keeps only hidden documents. "normal" drops them and treats a NULL flag as not
  // hidden. Any other value applies no filter.
  var visible = f.Visibility switch{"hidden"=>" AND b.GizliBelge=1","normal"=>" AND (b.GizliBelge=0 OR b.GizliBelge IS NULL)",_=>""};
  var report=InvoiceListingRules.IsReport(f.Program);
  // Also repeats @from, @end and @typeNames on every row as filter information. @typeNames must
  // therefore exist whenever this list is used, and the next line adds it under the same report
  // condition.
  const string select="b.[Aciklama] AS [Aciklama],\r\nb.[BelgeId] AS [BelgeId],\r\nb.[BelgeNo] AS [BelgeNo],\r\nb.[Brut] AS [Brut],\r\nb.[CariId] AS [CariId],\r\n(SELECT TOP(1) l.[Adi] FROM dbo.[Bolumler] l WHERE l.[BolumKodu]=b.[BolumKodu] AND l.SirketKodu=b.SirketKodu) AS [Bolum],\r\n(SELECT TOP(1) l.[Adi] FROM dbo.[Plasiyer] l WHERE l.[PlasiyerId]=b.[PlasiyerId] AND l.SirketKodu=b.SirketKodu) AS [PlasiyerAdi],\r\nCAR.[Kodu] AS [CariKodu],\r\nCAR.[Adi] AS [CariAdi],\r\nCAR.[Adi2] AS [CariAdi2],\r\nb.Durumu AS [DurumKodu],\r\nb.[Durumu] AS [Durumu],\r\nb.[EkKdv] AS [EkKdv],\r\nb.[GenelToplam] AS [GenelToplam],\r\nb.[Isk] AS [Isk],\r\nb.[Kdv] AS [Kdv],\r\nb.[Masraf] AS [Masraf],\r\nb.[Net] AS [Net],\r\nb.[No] AS [No],\r\nb.[Ozelkod] AS [Ozelkod],\r\nb.[Tarih] AS [Tarih],\r\nb.[Turu] AS [Turu],\r\nb.[SirketKodu] AS [SirketKodu],\r\nb.[BolumKodu] AS [BolumKodu],\r\nb.[GenelIsk1] AS [GenelIsk1],\r\nb.[GenelIskTutar1] AS [GenelIskTutar1],\r\nb.[Vade] AS [Vade],\r\nCOALESCE((SELECT TOP(1) l.[Kodu] FROM dbo.[Personel] l WHERE l.[PersonelId]=b.[PersonelId] AND l.SirketKodu=b.SirketKodu),N'') AS [PersonelKodu],\r\nCOALESCE((SELECT TOP(1) l.[Adi] FROM dbo.[Personel] l WHERE l.[PersonelId]=b.[PersonelId] AND l.SirketKodu=b.SirketKodu),N'') AS [PersonelAdi],\r\nCOALESCE((SELECT TOP(1) l.[HesapKodu] FROM dbo.[BankaHesaplari] l WHERE l.[ID]=b.[BankaId] AND l.SirketKodu=b.SirketKodu),N'') AS [BankaKodu],\r\nCOALESCE((SELECT TOP(1) l.[HesapAdi] FROM dbo.[BankaHesaplari] l WHERE l.[ID]=b.[BankaId] AND l.SirketKodu=b.SirketKodu),N'') AS [BankaAdi],\r\n(SELECT TOP(1) l.[MerkezBankasıKodu] FROM dbo.[Dovizturleri] l WHERE l.[DovizTuru]=b.[DovizTuru]) AS [DovizTuruYazi],\r\nb.[DovizKuru] AS [DovizKuru],\r\nb.[DovizTuru] AS [DovizTuru],\r\nb.[DovizGenelToplam] AS [DovizGenelToplam],\r\nb.[Banka] AS [Banka],\r\nb.[Personel] AS [Personel],\r\nCASE b.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END AS [DurumuYazi],\r\nCASE b.Turu WHEN 1 THEN N'Alım Faturası' WHEN 2 THEN N'Müstahsil Alım Faturası' WHEN 3 THEN N'Toptan Satış İade Faturası' WHEN 4 THEN N'Alınan Hizmet Faturası' WHEN 6 THEN N'Alım İade Faturası' WHEN 7 THEN N'Perakende Satış Fişi' WHEN 8 THEN N'Toptan Satış Faturası' WHEN 9 THEN N'Verilen Hizmet Faturası' ELSE N'' END AS [TurAdi],\r\n(SELECT TOP(1) l.[Adi] FROM dbo.[CariSube] l WHERE l.[CariSubeId]=b.[CariSubeId] AND l.SirketKodu=b.SirketKodu) AS [Sube],\r\nb.[Efatura] AS [Efatura],\r\nb.[Earsivfatura] AS [Earsivfatura],\r\nb.[GibeGonderildi] AS [GibeGonderildi],\r\nb.[EfaturaDurumKodu] AS [EfaturaDurumKodu],\r\nb.[EfaturaDurumYazi] AS [EfaturaDurumYazi],\r\nb.[Muhasebelesti] AS [Muhasebelesti],\r\nb.[DisTicaret] AS [DisTicaret],\r\nb.[GizliBelge] AS [GizliBelge],\r\nCAST(CASE WHEN b.YazdirlimaSayisi>0 THEN 1 ELSE 0 END AS bit) AS [Yazdirildi],\r\nb.[YazdirlimaSayisi] AS [YazdirlimaSayisi],\r\nb.[YazdirmaZamani] AS [YazdirmaZamani],\r\nb.[OdemeNotu] AS [OdemeNotu],\r\nb.[OdemeIban] AS [OdemeIban],\r\nb.[TuccarPlasiyerFaturasi] AS [TuccarPlasiyerFaturasi],\r\nb.[OdemePlanlananTarih] AS [OdemePlanlananTarih],\r\nb.[OdemePlanlandi] AS [OdemePlanlandi],\r\nb.[DovizliNavlunTutari] AS [DovizliNavlunTutari],\r\nb.[DovizliSigortaTutari] AS [DovizliSigortaTutari],\r\nCAR.[VergiNo] AS [VergiNo],\r\nCAR.[VergiDaire] AS [VergiDaire],\r\nCAR.[TckNo] AS [TckNo],\r\nb.[Maliyet] AS [Maliyet],\r\nb.[KarZarar] AS [KarZarar],\r\nb.[IrsaliyeYerineGecer] AS [IrsaliyeYerineGecer],\r\nb.[TuccarPlasiyerFaturasiCariEtkisiz] AS [TuccarPlasiyerFaturasiCariEtkisiz],\r\nb.[YuvarlamaTutari] AS [YuvarlamaTutari],\r\nb.[TasiyiciAdi] AS [TasiyiciAdi],\r\nb.[TasiyiciPlaka] AS [TasiyiciPlaka],\r\nb.[SoforAdi] AS [SoforAdi],\r\nb.[KalemSayisi] AS [KalemSayisi],\r\nb.[PerakendeCariAdi] AS [PerakendeCariAdi],\r\nb.[PerakendeCariAdres] AS [PerakendeCariAdres],\r\nb.[PerakendeCariIl] AS [PerakendeCariIl],\r\nb.[PerakendeCariIlce] AS [PerakendeCariIlce],\r\nb.[PerakendeCariVergiDairesi] AS [PerakendeCariVergiDairesi],\r\nb.[PerakendeCariVknoTck] AS [PerakendeCariVknoTck],\r\nb.[PerakendeSahisAdi] AS [PerakendeSahisAdi],\r\nb.[PerakendeSahisSoyadi] AS [PerakendeSahisSoyadi],\r\nCOALESCE((SELECT TOP(1) l.[No] FROM dbo.[YuklemeEmirleri] l WHERE l.[Id]=b.[YuklemeemirId] AND l.SirketKodu=b.SirketKodu),N'') AS [YuklemeEmriNo],\r\nCOALESCE((SELECT TOP(1) l.[Aciklama] FROM dbo.[YuklemeEmirleri] l WHERE l.[Id]=b.[YuklemeemirId] AND l.SirketKodu=b.SirketKodu),N'') AS [YuklemeEmriAdi],\r\nb.[Arsivlendi] AS [Arsivlendi],\r\nb.[ArsivlenmeZamani] AS [ArsivlenmeZamani],\r\nb.[Arsivleyen] AS [Arsivleyen],\r\nb.[KontrolEden] AS [KontrolEden],\r\nb.[KontrolEdildi] AS [KontrolEdildi],\r\nb.[KontrolTarihi] AS [KontrolTarihi],\r\nb.[EbelgeTamamlandi] AS [EbelgeTamamlandi],\r\nb.[EBelgeDurumu] AS [EBelgeDurumu],\r\nb.[YetkiKodu] AS [YetkiKodu],\r\nCAR.[YetkiKodu] AS [CariYetkiKodu],\r\nCASE WHEN b.ResmiFaturaFarkli=1 AND b.ResmiFaturaCariId>0 THEN (SELECT TOP(1) l.[Adi] FROM dbo.[Cariler] l WHERE l.[CariId]=b.[ResmiFaturaCariId] AND l.SirketKodu=b.SirketKodu) ELSE CAR.Adi END AS [ResmiCariAdi],\r\nb.[YazdirmaAlani] AS [YazdirmaAlani],\r\nb.[SonYazdiranKullanici] AS [SonYazdiranKullanici],\r\nCASE WHEN (SELECT TOP(1) d.TanimId FROM dbo.BankaDbsKayitlari d WHERE d.BelgeId=b.BelgeId) IS NOT NULL THEN N'Dbs Bağlantısı Var' ELSE N'Dbs Kayıtlı Değil' END AS [DbsBaglantiBilgisi],\r\n(SELECT TOP(1) l.[Adi] FROM dbo.[MalzemeAmbarlari] l WHERE l.[ID]=b.[AmbarId] AND l.SirketKodu=b.SirketKodu) AS [AmbarAdi],\r\n(SELECT TOP(1) l.[AmbarKodu] FROM dbo.[MalzemeAmbarlari] l WHERE l.[ID]=b.[AmbarId] AND l.SirketKodu=b.SirketKodu) AS [AmbarKodu],\r\n@from AS [FiltreBilgisiBaslangicTarihi],\r\n@end AS [FiltreBilgisiBitisTarihi],\r\n@typeNames AS [FiltreBilgisiFaturaTurleri]";
  // With types chosen, @typeNames joins their InvoicePrintRules.TypeName values with ", ". With
  // none chosen, it holds a fixed label.
  if(report){q.Parameters.AddWithValue("@types",JsonSerializer.Serialize(f.Types??[]));q.Parameters.AddWithValue("@typeNames",f.Types?.Length>0?string.Join(", ",f.Types.Select(InvoicePrintRules.TypeName)):"Tümü");}
  // Columns for the non-report listing; this list has no filter-information or cost columns.
  const string detail="CAR.CariId,CAR.Kodu CariKodu,CAR.Adi CariAdi,b.BelgeId,b.Tarih,b.No,b.Turu,b.Aciklama,b.Brut,b.Isk,b.Net,b.Kdv,b.GenelToplam,b.Vade";
  // Both the report and the listing include invoices at exactly @from.
  var start=">=";
  // Report only: the document's department must exist for the company. An empty @types array makes
  // NOT EXISTS true, which lets every invoice type through.
  var documentVisible=report?" AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu) AND (NOT EXISTS(SELECT 1 FROM OPENJSON(@types)) OR b.Turu IN(SELECT value FROM OPENJSON(@types)))":"";
  // Report only: also limits documents by their own YetkiKodu through
  // ReportSnapshotReader.CodeScope.
  if(report)documentVisible+=" AND "+ReportSnapshotReader.CodeScope(q,"b.YetkiKodu",access,"invoiceReportCode");
  // TOP(50001) fetches one row past Read's 50,000 limit, so a result of exactly 50,000 rows can be
  // told apart from one that overflows. Only documents with Durumu=0 are listed. The listing sorts
  // by customer first so that each customer's invoices sit together. The report sorts by type,
  // date and id.
  q.CommandText=$"SELECT TOP(50001) {(report?select:detail)}\r\nFROM dbo.Belgeler b JOIN dbo.Cariler CAR ON CAR.CariId=b.CariId AND CAR.SirketKodu=b.SirketKodu\r\nWHERE b.SirketKodu=@company AND {scope} AND b.Durumu=0 AND b.Tarih{start}@from AND b.Tarih<=@end\r\nAND (@codeFrom=N'' OR CAR.Kodu>=@codeFrom) AND (@codeTo=N'' OR CAR.Kodu<=@codeTo)\r\nAND b.BolumKodu IN(SELECT value FROM OPENJSON(@departments)){visible}{documentVisible}\r\nORDER BY {(report?"":"CAR.Kodu,CAR.CariId,")}b.Turu,b.Tarih,b.BelgeId";
 }
 internal async Task<ReportDataTable> Read(InvoiceListingFilter f,CancellationToken ct)
 {
  using SqlTransaction tx=c.BeginTransaction(IsolationLevel.Serializable);using SqlCommand q=new(){Connection=c,Transaction=tx,CommandTimeout=timeout};
  // Each row is a dictionary keyed by column name.
  Configure(q,f,access,company);var rows=new List<Dictionary<string,object?>>();
  ReportDataColumn[] columns;
  using(var reader=await q.ExecuteReaderAsync(ct))
  {
   // Columns come from the shape of the result set, so report and detail need no separate column
   // setup. CustomerGuideReportStore.SqlType maps each CLR type.
   columns=Enumerable.Range(0,reader.FieldCount).Select(i=>new ReportDataColumn(reader.GetName(i),CustomerGuideReportStore.SqlType(reader.GetFieldType(i)))).ToArray();
   // Once 50,000 rows are held, the 50,001st row raises a 409 CardRuleException, so a partial
   // table is never returned. DBNull becomes null. For non-administrators, report rows get Maliyet
   // and KarZarar set to 0m; these columns exist only in the report column list.
   while(await reader.ReadAsync(ct)){if(rows.Count==50000)throw new CardRuleException("Rapor 50.000 belge sınırını aşıyor. Filtreleri daraltın; kısmi rapor üretilmedi.",409,null);var row=new Dictionary<string,object?>();for(var i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);if(!administrator&&InvoiceListingRules.IsReport(f.Program)){row["Maliyet"]=0m;row["KarZarar"]=0m;}rows.Add(row);}
  }
  // Runs after the using block has closed the reader, so the commit does not meet an open reader.
  await tx.CommitAsync(ct);
  // A report is named "Table1". A listing is named "FaturaDokumu" and passed through
  // InvoiceListingRules.Detail.
  return InvoiceListingRules.IsReport(f.Program)?new("Table1",columns,rows):InvoiceListingRules.Detail(new("FaturaDokumu",columns,rows));
 }
 internal async Task<object> Options(CancellationToken ct)
 {
  var choices=new Dictionary<string,object?>();
  // Each tuple holds the result key, the card column and the SQL for its label. Group and
  // salesperson names come from other tables via MAX, so one name is returned per code. Usages and
  // sectors read name columns on the card itself.
  foreach(var(key,field,label) in new[]{("groups","GrupKodu","COALESCE((SELECT MAX(g.Adi) FROM dbo.CariGruplari g WHERE g.SirketKodu=CAR.SirketKodu AND g.GrupKodu=CAR.GrupKodu),CAR.GrupKodu)"),("usages","KullanimTuru","CAR.KullanimAdi"),("sectors","SektorKodu","CAR.SektorAdi"),("salespeople","PlasiyerId","(SELECT MAX(p.Adi) FROM dbo.Plasiyer p WHERE p.SirketKodu=CAR.SirketKodu AND p.PlasiyerId=CAR.PlasiyerId)")})
  {using var q=new SqlCommand{Connection=c,CommandTimeout=timeout};q.Parameters.AddWithValue("@company",company);var scope=Scope(q,access);
  // The code is converted to nvarchar(100), so GetString works even for numeric columns such as
  // PlasiyerId. NULL codes are excluded.
  q.CommandText=$"SELECT DISTINCT CONVERT(nvarchar(100),CAR.[{field}]) code,{label} name FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND {scope} AND CAR.[{field}] IS NOT NULL ORDER BY code";
  // A missing name falls back to the code. The reader is disposed at the end of each pass, before
  // the next command runs.
  var rows=new List<object>();using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new{code=r.GetString(0),name=r.IsDBNull(1)?r.GetString(0):r.GetString(1)});choices[key]=rows;}
  return choices;
 }
}
