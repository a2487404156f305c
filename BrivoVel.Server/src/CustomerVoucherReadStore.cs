/*
 * Reads customer vouchers for one company, either as a filtered, sorted page with totals or as one
 * voucher with its detail lines. Both paths call Scope, which limits rows to the company, to a
 * fixed set of voucher types and, for restricted users, to allowed departments and customers. List
 * runs one SQL batch that stages rows in temporary tables, then returns a count and amount sum
 * over all matches plus one page. Open reads the header and then the lines on the same command
 * inside one serializable transaction, so both reads see the same data.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed class CustomerVoucherReadStore
{
 /// <summary>
 /// The caller supplies the connection; this class never opens or disposes it, and Open needs it
 /// open with no other transaction active.
 /// </summary>
 private SqlConnection connection;private BankContext context;private int timeout;
 /// <summary>
 /// Whitelist of column names and their value kinds, used for sort checking, grid filters and
 /// search. Each key must match a column alias produced by Projection, because filters and search
 /// run against the temporary tables.
 /// </summary>
 internal static readonly IReadOnlyDictionary<string,string> Fields=new Dictionary<string,string>{["ID"]="number",["DurumKodu"]="number",["Muhasebelesti"]="text",["GizliBelge"]="text",["Tarih"]="text",["No"]="text",["Ozelkod"]="text",["BelgeNo"]="text",["TurAdi"]="text",["Turu"]="number",["Tutar"]="number",["Aciklama"]="text",["GizliAciklama"]="text",["DurumuYazi"]="text",["Bolum"]="text",["BolumKodu"]="text",["MakbuzNo"]="text",["MobilBanka"]="text",["CariKoduIlk"]="text",["CariAdiIlk"]="text",["EkleyenKullaniciAdiSoyadi"]="text",["EklemeZamani"]="text",["DuzeltenKullaniciAdiSoyadi"]="text",["DuzeltmeZamani"]="text"};
 /// <summary>
 /// TurAdi has no ELSE, so a type without a label gives null, while DurumuYazi gives an empty
 /// string. Bolum takes the matching department with the lowest ID.
 /// </summary>
 private const string Projection="h.ID,h.Durumu DurumKodu,h.Muhasebelesti,h.GizliBelge,h.Tarih,h.No,h.Ozelkod,h.BelgeNo,h.Turu,h.Tutar,h.Aciklama,h.GizliAciklama,\r\nh.BolumKodu,h.MakbuzNo,h.MobilBanka,h.EkleyenKullaniciAdiSoyadi,h.EklemeZamani,h.DuzeltenKullaniciAdiSoyadi,h.DuzeltmeZamani,\r\nCASE h.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END DurumuYazi,\r\nCASE h.Turu WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devir Fişi' WHEN 91 THEN N'Virman Fişi' END TurAdi,\r\n(SELECT TOP(1) b.Adi FROM dbo.Bolumler b WHERE b.SirketKodu=h.SirketKodu AND b.BolumKodu=h.BolumKodu ORDER BY b.ID) Bolum,\r\nfirstCustomer.Kodu CariKoduIlk,firstCustomer.Adi CariAdiIlk";
 /// <summary>
 /// OUTER APPLY keeps vouchers that have no movement lines; their first-customer columns are null.
 /// When there are several lines, the one with the lowest ID wins.
 /// </summary>
 private const string FirstCustomer="OUTER APPLY(SELECT TOP(1) c.Kodu,c.Adi FROM dbo.CariHareketleri a JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=h.SirketKodu WHERE a.HareketModul=2 AND a.HareketBelgeId=h.ID AND a.SirketKodu=h.SirketKodu ORDER BY a.ID) firstCustomer";
 public CustomerVoucherReadStore(SqlConnection connection,BankContext context,int timeout){this.connection=connection;this.context=context;this.timeout=timeout;}
 /// <summary>
 /// A null Search passes, because null compared with 100 is false. Every other range check throws
 /// ArgumentException. Filters are then passed with Fields to GridFilters.Parse.
 /// </summary>
 internal static void Validate(CustomerVoucherQuery q){if(q.Page<1||q.Page>100000||q.PageSize<1||q.PageSize>100||!Fields.ContainsKey(q.Sort)||q.Search?.Length>100||q.Status<0||q.Status>3||q.Period<0||q.Period>3)throw new ArgumentException("Cari hesap fişi sorgusu geçersiz.");Application.GridFilters.Parse(q.Filters,Fields);}
 /// <summary>
 /// Periods are half-open ranges: 1 is the current month up to the first day of the next month, 2
 /// is today until tomorrow, 3 is the previous month, and 0 sets no bounds.
 /// </summary>
 internal static(DateTime?Start,DateTime?End)Period(int period,DateTime today){var month=new DateTime(today.Year,today.Month,1);return period switch{0=>(null,null),1=>(month,month.AddMonths(1)),2=>(today.Date,today.Date.AddDays(1)),3=>(month.AddMonths(-1),month),_=>throw new ArgumentException("Tarih seçimi geçersiz.")};}
 internal static string Scope(SqlCommand command,BankContext context){command.Parameters.AddWithValue("@company",context.Company);var sql="h.SirketKodu=@company AND h.Turu IN(2,6,11,16,85,90,91)";sql+=CustomerFinancialReader.DepartmentScope(command,context.Access.Unrestricted?null:context.Access.Departments);if(context.Access.Unrestricted)return sql;if(context.Access.Codes.Count>500||context.Access.HiddenTypes.Count>500)throw new ErpAccessDeniedException();var codes=context.Access.Codes.Select((v,i)=>{var name="@code"+i;command.Parameters.AddWithValue(name,v);return name;}).ToArray();var types=context.Access.HiddenTypes.Select((v,i)=>{var name="@type"+i;command.Parameters.AddWithValue(name,v);return name;}).ToArray();var hiddenCustomer="c.CariId IS NULL"+(codes.Length==0?" OR NULLIF(c.YetkiKodu,N'') IS NOT NULL":" OR (NULLIF(c.YetkiKodu,N'') IS NOT NULL AND c.YetkiKodu NOT IN("+string.Join(',',codes)+"))");if(types.Length>0)hiddenCustomer+=" OR COALESCE(c.Turu,0) IN("+string.Join(',',types)+")";return sql+" AND NOT EXISTS(SELECT 1 FROM dbo.CariHareketleri a LEFT JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=@company WHERE a.HareketModul=2 AND a.HareketBelgeId=h.ID AND (a.SirketKodu<>@company OR a.SirketKodu IS NULL OR "+hiddenCustomer+"))";}
 /// <summary>
 /// Status 1 keeps valid vouchers not yet posted, 2 keeps posted ones and 3 keeps cancelled ones.
 /// The period is worked out on Turkey time. Search adds an OR of CHARINDEX checks over every
 /// Fields column. Appending ID breaks ties so pages stay stable, and page 3 of size 20 skips 40
 /// rows. The INTO statements return no result sets, so the first result is the count-and-sum row
 /// and NextResultAsync moves on to the page rows.
 /// </summary>
 internal async Task<object> List(CustomerVoucherQuery q,CancellationToken ct,object? permissions=null){Validate(q);using var command=new SqlCommand{Connection=connection,CommandTimeout=timeout};var sql=Scope(command,context);sql+=q.Status switch{1=>" AND COALESCE(h.Muhasebelesti,0)=0 AND h.Durumu=0",2=>" AND h.Muhasebelesti=1",3=>" AND h.Durumu=1",_=>""};var period=Period(q.Period,TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time"));if(period.Start is DateTime start){sql+=" AND h.Tarih>=@from AND h.Tarih<@to";command.Parameters.AddWithValue("@from",period.Start);command.Parameters.AddWithValue("@to",period.End);}var fieldFilter=GridSqlFilters.Build(q.Filters,command,Fields);if(!string.IsNullOrWhiteSpace(q.Search)){command.Parameters.AddWithValue("@search",q.Search.Trim());fieldFilter+=" AND ("+string.Join(" OR ",Fields.Keys.Select(f=>"CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),["+f+"]),N''))>0"))+")";}var order="["+q.Sort+"] "+(q.Descending?"DESC":"ASC")+(q.Sort=="ID"?"":",ID");command.Parameters.AddWithValue("@skip",(q.Page-1)*q.PageSize);command.Parameters.AddWithValue("@take",q.PageSize);command.CommandText=$"SELECT {Projection} INTO #base FROM dbo.CariHareketFisleri h {FirstCustomer} WHERE {sql}; SELECT * INTO #filtered FROM #base WHERE {fieldFilter}; SELECT COUNT(*),COALESCE(SUM(Tutar),0) FROM #filtered; SELECT * FROM #filtered ORDER BY {order} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";using var reader=await command.ExecuteReaderAsync(ct);await reader.ReadAsync(ct);var total=reader.GetInt32(0);var amount=Convert.ToDecimal(reader.GetValue(1));await reader.NextResultAsync(ct);var items=new List<Dictionary<string,object?>>();while(await reader.ReadAsync(ct))items.Add(Row(reader));return new{items,total,amount,persisted=false,permissions,storage="Cari hesap fişleri · Kayıt ve mali işlemler şirket/kullanıcı yetkileri ile denetlenir."};}
 /// <summary>
 /// A voucher that is missing and one hidden by Scope both raise ErpAccessDeniedException, so
 /// callers cannot tell them apart.
 /// </summary>
 internal async Task<object?> Open(int id,CancellationToken ct){await using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);using var command=new SqlCommand{Connection=connection,Transaction=transaction,CommandTimeout=timeout};var scope=Scope(command,context);command.Parameters.AddWithValue("@id",id);command.CommandText=$"SELECT {Projection},h.Durumu,h.PlasiyerId,h.MuhasebeFisId,(SELECT TOP(1) p.Adi FROM dbo.Plasiyer p WHERE p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu) PlasiyerAdi FROM dbo.CariHareketFisleri h {FirstCustomer} WHERE h.ID=@id AND {scope}";Dictionary<string,object?>?header;using(var reader=await command.ExecuteReaderAsync(ct))header=await reader.ReadAsync(ct)?Row(reader):throw new ErpAccessDeniedException();
// The command is reused, so @company, @id and the scope parameters are still bound. The currency
// columns divide by the rate only for a foreign currency, a type other than 85 and a positive
// rate, so a debit of 1000 at rate 25 gives 40. Reading stops with a 409 error when the 5001st
// line arrives. Commit runs only after both reads succeed.
command.CommandText=@"SELECT d.ID,c.Kodu,c.Adi,d.CariId,d.Borc,d.Alacak,d.Tutar,d.Aciklama,d.PosId,p.Adi PosAdi,d.PosOnayKodu,
    d.KrediKartId,k.KartAdi,d.KrediKartHarcamaId,d.PlasiyerId,s.Adi PlasiyerAdi,d.ProjeId,j.Kodu ProjeKodu,j.Adi ProjeAdi,
    d.DovizTuru,dv.[MerkezBankasıKodu] DovizTuruYazi,d.DovizKuru,d.DovizTutar,d.Vade,
    DATEDIFF(day,CONVERT(date,d.Tarih),CONVERT(date,d.Vade)) VadeGunu,d.BelgeNo,
    d.IslemFisiMuhasebeHesapId,m.Kod MuhasebeKodu,m.Adi MuhasebeAdi,
    CASE WHEN d.DovizTuru>1 AND d.Turu<>85 AND d.DovizKuru>0 THEN d.Borc/d.DovizKuru ELSE d.Borc END DovizBorc,
    CASE WHEN d.DovizTuru>1 AND d.Turu<>85 AND d.DovizKuru>0 THEN d.Alacak/d.DovizKuru ELSE d.Alacak END DovizAlacak
FROM dbo.CariHareketleri d
LEFT JOIN dbo.Cariler c ON c.CariId=d.CariId AND c.SirketKodu=@company
LEFT JOIN dbo.VisaPoslar p ON p.PosId=d.PosId AND p.SirketKodu=@company
LEFT JOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId AND k.SirketKodu=@company
LEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=d.PlasiyerId AND s.SirketKodu=@company
LEFT JOIN dbo.ProjeKodlari j ON j.Id=d.ProjeId AND j.SirketKodu=@company
LEFT JOIN dbo.Dovizturleri dv ON dv.DovizTuru=d.DovizTuru
LEFT JOIN dbo.MuhasebeHesapPlani m ON m.Id=d.IslemFisiMuhasebeHesapId AND m.SirketKodu=@company
WHERE d.HareketModul=2 AND d.HareketBelgeId=@id AND d.SirketKodu=@company ORDER BY d.ID";var details=new List<Dictionary<string,object?>>();using(var reader=await command.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct)){if(details.Count>=5000)throw new Application.CardRuleException("Fiş 5.000 satır inceleme sınırını aşıyor.",409);details.Add(Row(reader));}await transaction.CommitAsync(ct);return new{header,details,persisted=true};}
 /// <summary>
 /// Builds one dictionary per row, keyed by column name, with DBNull turned into null. A repeated
 /// column name keeps only its last value.
 /// </summary>
 private static Dictionary<string,object?>Row(SqlDataReader r){var row=new Dictionary<string,object?>();for(var i=0;i<r.FieldCount;i++)row[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);return row;}
}
