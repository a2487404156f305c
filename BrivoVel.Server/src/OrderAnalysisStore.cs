/*
 * Builds and runs SQL Server report queries for order control, stock-versus-order analysis and
 * delivery-deadline (termin) matrices, returning each row as a dictionary keyed by column name.
 * Every query is limited to one company and to the caller's CustomerAccess: departments,
 * authorization codes and hidden customer types, plus the optional own-orders and
 * unapproved-mobile restrictions set in the constructor. Request values go in as SQL parameters,
 * while access lists are written into the SQL as N'' literals with single quotes doubled. Large
 * queries fetch one row beyond the 50,000 limit, so an oversized result is rejected with a 409
 * CardRuleException instead of being cut short. StockAnalysis and Termin run their queries inside
 * one serializable transaction, so their separate reads see consistent data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>Raporlar scope'unda Siparişler Kontrol, Stok analizleri ve Termin raporları.</summary>
internal sealed class OrderAnalysisStore
{
    private SqlConnection connection;
    private string company;
    private int timeout;
    /// <summary>
    /// Access rules the SQL fragments from ControlDepartments, OrderScope and ControlCustomerScope
    /// are built from; when Unrestricted is set, each of them yields 1=1.
    /// </summary>
    private CustomerAccess access;
    private int userId;
    private bool ownOnly;
    private bool hideUnapproved;
    internal static void ValidateControl(OrderControlInput input)
    {
        // Type accepts 0 to 2, and 0 means all types through @type=0 in Control. The year bounds
        // keep dates inside the SQL Server datetime range, and To stays below 9999 so
        // To.Date.AddDays(1) in Control remains valid. A null code passes, because ?.Length gives
        // null and the comparison is false.
        if (input.Type is < 0 or > 2 || input.From.Year < 1753 || input.To.Year > 9998
            || input.From.Date > input.To.Date
            || input.CustomerCode?.Length > 100 || input.MaterialCode?.Length > 100)
            throw new ArgumentException("Sipariş kontrol filtreleri geçersiz.");
    }

    /// <summary>
    /// With an empty department list this yields IN(NULL), which matches no row because a
    /// comparison with NULL is never true. For example, departments A and O'B give s.BolumKodu
    /// IN(N'A',N'O''B').
    /// </summary>
    private string ControlDepartments(string alias)
        => access.Unrestricted ? "1=1"
            : alias + ".BolumKodu IN(" + (access.Departments.Count == 0 ? "NULL"
                : string.Join(',', access.Departments.Select(s => "N'" + s.Replace("'", "''") + "'"))) + ")";

    /// <summary>Stok analizi aynı dalın yetki-bölüm AND mantığını uygular.</summary>
    internal async Task<List<Dictionary<string,object?>>> StockAnalysis(OrderStockAnalysisInput input, bool hidePrices, CancellationToken ct)
    {
        // Same department restriction as ControlDepartments, applied to documents and production
        // orders in the stock query.
        string ExcludedDepartment(string alias)
            => access.Unrestricted ? "1=1"
                : alias + ".BolumKodu IN(" + (access.Departments.Count == 0 ? "NULL"
                    : string.Join(',', access.Departments.Select(s => "N'" + s.Replace("'", "''") + "'"))) + ")";
        // MaterialType 0 to 5 is accepted. Warehouses must be non-null and hold at most 1000
        // codes, since they are inlined into several IN lists.
        if (input.From.Year < 1753 || input.To.Year > 9998 || input.From.Date > input.To.Date
            || input.MaterialType is < 0 or > 5 || input.Warehouses is null || input.Warehouses.Length > 1000)
            throw new ArgumentException("Stok sipariş analizi filtreleri geçersiz.");
        var allowed = await AnalysisWarehouses(ct);
        // Each requested code must equal a code returned for the company; any other code raises
        // ErpAccessDeniedException before SQL is built from it.
        if (input.Warehouses.Any(w => !allowed.Any(a => object.Equals(a["code"], w)))) throw new ErpAccessDeniedException();
        // An empty selection returns an empty list without opening a transaction.
        if (input.Warehouses.Length == 0) return [];
        // Serializable so stock, order and production sums come from one consistent state. The
        // transaction is disposed in finally, so any failure before CommitAsync leaves it
        // uncommitted.
        DbTransaction tr = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct); var t = (SqlTransaction)tr;
        try
        {
            var to = ReportPrintRules.End(DateOnly.FromDateTime(input.To));
            string wh = string.Join(',', input.Warehouses.Select(w => "N'" + w.Replace("'", "''") + "'"));
            // Maps the filter to Malzemeler.Turu values, named in the query's CASE as 0 Ticari, 1
            // Hammadde, 2 Yarı Mamül and 3 Mamül. Filter 1 gives 0, 2 gives 2, 3 gives 3 and 4
            // gives 3 and 2; 0 and 5 give all four.
            string types = input.MaterialType switch { 1 => "0", 2 => "2", 3 => "3", 4 => "3,2", _ => "0,1,2,3" };
            // Ties an order line d to its header b and customer c so OrderScope, which refers to
            // aliases b and c, can be applied per line.
            string scope = "EXISTS(SELECT 1 FROM dbo.Siparisler b JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.SiparisId=d.SiparisId AND b.SirketKodu=@company AND " + OrderScope() + ")";
            // An open line here is a same-material line in a selected warehouse, dated up to @to,
            // with nonzero direction and less delivered than ordered, inside the order scope. It
            // is combined below with Turu=2 for received and Turu=1 for placed orders.
            string demand = "d.SirketKodu=@company AND d.MalzemeId=m.MalzemeId AND d.AmbarKodu IN(" + wh + ") AND d.Tarih<=@to AND d.GirisCikisKodu<>0 AND d.GerceklesenMiktar<d.Miktar AND " + scope;
            // Returns one row per active material of the chosen types that has an open
            // received-order line between @from and @to. Miktar is the open received quantity in
            // the base unit. Stok is the signed sum of AnaMiktari*GirisCikisKodu. UretimEmri sums
            // production orders with Durumu=0, using 0 when there are none. RezerveMiktar caps the
            // delivered amount at the ordered amount.
            var rows = await Rows($@"SELECT TOP(50001) m.Aciklama1,m.Aciklama2,m.Adi MalzemeAdi,m.AlisKdv,m.AltKategorikodu,
 (SELECT TOP(1) Adi FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu=@company AND k.AltKategorikodu=m.AltKategorikodu) AltKategoriAdi,m.Brm1 Brm,m.GrupKodu,m.Kategorikodu,
 (SELECT TOP(1) Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) KategoriAdi,
 m.Kdv,m.Kodu MalzemeKodu,m.MalzemeId,m.OdemeKodu,m.Ozelkod1,m.Ozelkod2,m.Ozelkod3,m.Ozelkod4,m.Ozelkod5,m.StokDurmaGunSayisi,m.Aktif,m.MalzemeSinifId,
 (SELECT TOP(1) d.Net/CASE WHEN d.AnaMiktari=0 THEN 1 ELSE d.AnaMiktari END FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=@company AND d.Turu=26 AND d.MalzemeId=m.MalzemeId AND d.AmbarKodu IN({wh}) AND d.Tarih<=@to AND {ExcludedDepartment("d")} ORDER BY d.Tarih DESC) SonUretimdenGirisFiyati,
 (SELECT SUM(d.AnaMiktari-d.GerceklesenAnaMiktar) FROM dbo.SiparisDetaylari d WHERE {demand} AND d.Turu=2 AND d.Tarih>=@from) Miktar,
 (SELECT SUM(d.AnaMiktari*d.GirisCikisKodu) FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=@company AND d.MalzemeId=m.MalzemeId AND d.AmbarKodu IN({wh}) AND {ExcludedDepartment("d")}) Stok,
 (SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.BirimSira=1) Brm1Barkodu,
 (SELECT SUM(d.AnaMiktari-d.GerceklesenAnaMiktar) FROM dbo.SiparisDetaylari d WHERE {demand} AND d.Turu=1) VerilenSiparis,
 CASE WHEN (SELECT SUM(f.AnaMiktari) FROM dbo.UretimIsEmirleri f WHERE f.SirketKodu=@company AND f.MalzemeId=m.MalzemeId AND f.Tarih<=@to AND f.Durumu=0 AND {ExcludedDepartment("f")}) IS NULL THEN 0 ELSE (SELECT SUM(f.AnaMiktari) FROM dbo.UretimIsEmirleri f WHERE f.SirketKodu=@company AND f.MalzemeId=m.MalzemeId AND f.Tarih<=@to AND f.Durumu=0 AND {ExcludedDepartment("f")}) END UretimEmri,
 CASE m.Turu WHEN 0 THEN N'Ticari Malzeme' WHEN 1 THEN N'Hammadde' WHEN 2 THEN N'Yarı Mamül' WHEN 3 THEN N'Mamül' ELSE N'' END Turu,
 (SELECT SUM(d.AnaMiktari-CASE WHEN d.GerceklesenAnaMiktar>d.AnaMiktari THEN d.AnaMiktari ELSE d.GerceklesenAnaMiktar END) FROM dbo.SiparisDetaylari d WHERE d.SirketKodu=@company AND d.MalzemeId=m.MalzemeId AND d.RezerveEdilsin=1 AND d.AmbarKodu IN({wh}) AND d.Tarih<=@to AND {scope}) RezerveMiktar,
 m.GtipKodu,m.En,m.Boy,m.Yukseklik,m.OlcuBrm,m.EkVergiKodu,m.EkVergiOrani,m.UretimYeriUlke,m.EtiketBolen,m.EtiketCarpan,m.Brm1BrutKg,m.Brm1NetKg,CAST(0 AS decimal(18,8)) FiFoMaliyet
FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu IN({types}) AND EXISTS(SELECT 1 FROM dbo.SiparisDetaylari d WHERE {demand} AND d.Turu=2 AND d.Tarih>=@from) ORDER BY m.Kodu,m.MalzemeId", t, ct,
                ("@company", company), ("@from", input.From.Date), ("@to", to));
            // The query asked for 50,001 rows, so more than 50,000 means the list is too large.
            if (rows.Count > 50000) throw new CardRuleException("Stok analizi 50.000 malzemeyi aşıyor; kısmi rapor verilmedi.", 409, null);
            // Kalan Stok = Stok - Miktar and SonStok = Kalan Stok + VerilenSiparis + UretimEmri,
            // with nulls counted as 0. Example: Stok 100, Miktar 30, VerilenSiparis 20 and
            // UretimEmri 5 give Kalan Stok 70 and SonStok 95. The price columns are removed only
            // after these sums.
            foreach (var r in rows) { r["Kalan Stok"] = Number(r, "Stok") - Number(r, "Miktar"); r["SonStok"] = Number(r, "Kalan Stok") + Number(r, "VerilenSiparis") + Number(r, "UretimEmri"); if (hidePrices) { r.Remove("SonUretimdenGirisFiyati"); r.Remove("FiFoMaliyet"); } }
            await t.CommitAsync(ct);
            return rows;
        }
        finally { t.Dispose(); }
    }

    /// <summary>
    /// A missing key, null or DBNull counts as 0; any other value goes through Convert.ToDecimal,
    /// which throws for non-numeric text.
    /// </summary>
    internal static decimal Number(IReadOnlyDictionary<string,object?> row, string field) => row.GetValueOrDefault(field) is null or DBNull ? 0 : Convert.ToDecimal(row[field]);

    /// <summary>Sipariş raporlarının aynı bölüm + kod kısıtına normatif Yetki alt seçimi eklenir.</summary>
    internal string OrderScope()
    {
        string Codes(IEnumerable<string> values) => string.Join(',', values.Select(s => "N'" + s.Replace("'", "''") + "'"));
        var departments = Codes(access.Departments);
        var codes = Codes(access.Codes);
        // Rows with a null or empty field always pass; listed codes are added only when there are
        // any. With code X: (b.YetkiKodu IS NULL OR b.YetkiKodu=N'' OR b.YetkiKodu IN(N'X')).
        static string Code(string field, string values) => "(" + field + " IS NULL OR " + field + "=N''" + (values.Length > 0 ? " OR " + field + " IN(" + values + ")" : "") + ")";
        // The fragment refers to aliases b (Siparisler) and, through ControlCustomerScope, c
        // (Cariler), so every query using it must bind both aliases. With no departments, the
        // IN(NULL) excludes every order.
        var s = access.Unrestricted ? "1=1"
            : "b.BolumKodu IN(" + (departments.Length == 0 ? "NULL" : departments) + ") AND " + Code("b.YetkiKodu", codes) + " AND " + ControlCustomerScope();
        // Kendi siparişleri şartı, yukarıdaki yetki ve bölüm filtresiyle çakışmayan ek daraltmadır.
        if (ownOnly && !access.Unrestricted)
            s += " AND (b.EkleyenKullaniciId IS NULL OR b.EkleyenKullaniciId=" + userId + ")";
        // Yetkisiz kullanıcı onaylanmamış mobil satır göremez.
        if (hideUnapproved) s += " AND (b.Turu<>2 OR ISNULL(b.MobilSiparis,0)=0 OR b.Onaylandi=1)";
        // Callers splice this fragment after AND, so it must stay a complete boolean expression.
        return s;
    }

    /// <summary>
    /// Lists every warehouse of the company without a department filter and outside any
    /// transaction. StockAnalysis also uses it as the allow-list for requested warehouses.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> AnalysisWarehouses(CancellationToken ct)
        => Rows("SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", null, ct, ("@company", company));

    /// <summary>
    /// Returns order lines in the date range with computed status, shipment, production and lookup
    /// columns, filtered by department, order scope and optional type, customer and material.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Control(OrderControlInput input, bool hidePrices, CancellationToken ct)
    {
        ValidateControl(input);
        // The Durumu CASE is checked in order: a closed header (GerceklesmeDurumu=4) wins over a
        // line shipment cancel, which wins over quantity-based states. The inner JOIN to Bolumler
        // drops lines whose department has no matching row. An empty @customer or @material turns
        // off that filter.
        var sql = $@"SELECT TOP(50001) d.ID id,d.ID,d.SiparisId,d.MalzemeId,d.Aciklama,d.BolumKodu,d.Tarih,d.KayitTarihi,d.GirisCikisKodu,d.No,d.SirketKodu,d.Turu,
 d.Brut,d.Net,d.EkKdv,d.Miktar,d.GerceklesenMiktar,d.GerceklesenAnaMiktar,d.GenelTutar,d.BrmFiyati,d.Brm,d.AnaMiktari,b.TerminTarihi,b.CariId,
 CASE WHEN b.GerceklesmeDurumu=4 THEN N'Kapatıldı' WHEN d.KalemSevkIptal=1 THEN N'Kalem Sevk İptal'
  WHEN d.GerceklesenMiktar>=d.Miktar THEN N'Tamamı Sevk Edildi.'
  WHEN d.GerceklesenMiktar>0 AND d.GerceklesenMiktar<d.Miktar THEN N'Kısmı Sevk Edildi.'
  WHEN d.GerceklesenMiktar=0 OR d.GerceklesenMiktar IS NULL THEN N'Bekliyor' ELSE N'Bilinmiyor' END Durumu,
 (SELECT TOP(1) s.Tarih FROM dbo.BelgeDetaylari s WHERE s.SiparisId=d.ID AND s.SirketKodu=@company AND {ControlDepartments("s")} ORDER BY s.Tarih,s.ID) TeslimTarihi,
 (SELECT TOP(1) CASE WHEN y.YuklenenMiktar>0 THEN N'Yüklendi.' ELSE N'Bekliyor' END FROM dbo.DepoYuklemeDetaylari y
  WHERE y.BelgeDetayId=d.ID AND y.BelgeTuru=2 AND y.SirketKodu=@company ORDER BY y.ID) DepoSevkDurumu,
 (SELECT TOP(1) CASE u.Durumu WHEN 0 THEN N'Emirde Bekliyor' WHEN 1 THEN N'Üretiliyor' WHEN 2 THEN N'Üretildi' ELSE N'' END
  FROM dbo.UrunAgacIsemirleri u WHERE u.SiparisDetayId=d.ID AND u.SirketKodu=@company ORDER BY u.Id) UretimDurumu,
 (SELECT SUM(s.Miktar) FROM dbo.BelgeDetaylari s WHERE s.MalzemeId=d.MalzemeId AND s.Tarih>=d.Tarih AND s.Turu=26 AND s.GirisCikisKodu=1 AND s.SirketKodu=@company AND {ControlDepartments("s")}) UretimDurumuToplam,
 CASE WHEN d.GirisCikisKodu=1 THEN d.Miktar ELSE 0 END Giren,CASE WHEN d.GirisCikisKodu=-1 THEN d.Miktar ELSE 0 END Cikan,d.Miktar-d.GerceklesenMiktar Kalan,
 b.Aciklama FisGenelAciklama,b.Ozelkod BelgeOzelKodu,m.Kategorikodu,m.AltKategorikodu,m.GrupKodu,bo.Adi Bolum,d.GirisCikisKodu*d.AnaMiktari AnaMiktariGC,
 CASE d.Turu WHEN 1 THEN N'Verilen Sipariş' WHEN 2 THEN N'Alınan Sipariş' ELSE N'' END TuruSozel,
 p.Kodu PKodu,p.Adi PAdi,m.Kodu MKodu,m.Adi MAdi,c.Kodu CariKodu,c.Adi CariAdi,a.Adi AmbarAdi,
 mm.Kodu MasmerKodu,mm.Adi MasmerAdi,CASE WHEN mk.Id IS NULL THEN N'' ELSE mk.Kodu END KarsiMasmerKodu,CASE WHEN mk.Id IS NULL THEN N'' ELSE mk.Adi END KarsiMasmerAdi,
 l.LOTNO LotNo,l.URETIMPARTINO LotPartiNo,pr.Adi ProjeAdi,pr.Kodu ProjeKodu,
 d.Net/CASE WHEN d.AnaMiktari=0 THEN 1 ELSE d.AnaMiktari END NetAnaBrmFiyat,d.Net/CASE WHEN d.Miktar=0 THEN 1 ELSE d.Miktar END NetBrmFiyat,
 (SELECT SUM(COALESCE(y.ToplananMiktar,0)) FROM dbo.DepoYuklemeDetaylari y WHERE y.BelgeTuru=2 AND y.BelgeDetayId=d.ID AND y.SirketKodu=@company) DepoSevkiyatMiktari,
 d.VaryantMalzemeBarkodu,d.VaryantMalzemeTabloId,d.KalemSevkIptal,d.KalemSevkIptalEden,d.KalemSevkIptalTarihi,d.BrmFiyati BirimFiyat
FROM dbo.SiparisDetaylari d
LEFT JOIN dbo.Siparisler b ON b.SiparisId=d.SiparisId AND b.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=@company
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=d.PlasiyerId AND p.SirketKodu=@company
LEFT JOIN dbo.MalzemeAmbarlari a ON a.AmbarKodu=d.AmbarKodu AND a.SirketKodu=@company
LEFT JOIN dbo.MasrafMerkezleri mm ON mm.Id=d.MasrafMerkeziId AND mm.SirketKodu=@company
LEFT JOIN dbo.MasrafMerkezleri mk ON mk.Id=d.MasrafMerkeziIdKarsi AND mk.SirketKodu=@company
LEFT JOIN dbo.TBL_DEPO_LOTURUNYERI l ON l.ID=d.LotId
LEFT JOIN dbo.ProjeKodlari pr ON pr.Id=d.ProjeId AND pr.SirketKodu=@company
JOIN dbo.Bolumler bo ON bo.BolumKodu=d.BolumKodu AND bo.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@until AND {ControlDepartments("d")} AND {OrderScope()}
 AND (@type=0 OR d.Turu=@type)
 AND (@customer=N'' OR c.Kodu=@customer) AND (@material=N'' OR m.Kodu=@material)
ORDER BY d.Tarih,d.ID";
        // @until is midnight of the day after To and is used with <, so the whole last day is
        // included: any To on day N gives day N+1. Codes are trimmed, and null becomes an empty
        // string, which disables the filter.
        var rows = await Rows(sql, null, ct, ("@type", input.Type), ("@company", company),
            ("@from", input.From.Date), ("@until", input.To.Date.AddDays(1)), ("@customer", input.CustomerCode?.Trim() ?? ""), ("@material", input.MaterialCode?.Trim() ?? ""));
        if (rows.Count > 50000) throw new CardRuleException("Sipariş kontrol listesi 50.000 kalemi aşıyor. Tarih, cari veya malzeme filtresini daraltın; kısmi rapor verilmedi.", 409, null);
        // Removes every price-bearing column from each row, including the aliases NetAnaBrmFiyat,
        // NetBrmFiyat and BirimFiyat.
        if (hidePrices) foreach (var r in rows) foreach (var f in (string[])["Brut", "Net", "EkKdv", "GenelTutar", "BrmFiyati", "BirimFiyat", "NetAnaBrmFiyat", "NetBrmFiyat"]) r.Remove(f);
        return rows;
    }

    /// <summary>Yetki filtresinde sipariş taraflarına ek olarak Cariler.BolumKodu/Turu kullanılır.</summary>
    internal string ControlCustomerScope()
    {
        string List(IEnumerable<string> values) => string.Join(',', values.Select(v => "N'" + v.Replace("'", "''") + "'"));
        // Unlike the header department check in OrderScope, an empty department list here still
        // lets customers with a null or empty BolumKodu through.
        string Scope(string field, IEnumerable<string> values) { var l = List(values); return "(" + field + " IS NULL OR " + field + "=N''" + (l.Length > 0 ? " OR " + field + " IN(" + l + ")" : "") + ")"; }
        if (access.Unrestricted) return "1=1";
        // Customers whose Turu is null are never hidden; the NOT IN clause is added only when
        // hidden types exist.
        return Scope("c.YetkiKodu", access.Codes) + " AND " + Scope("c.BolumKodu", access.Departments)
            + (access.HiddenTypes.Count > 0 ? " AND (c.Turu IS NULL OR c.Turu NOT IN(" + string.Join(',', access.HiddenTypes) + "))" : "");
    }

    internal Task<List<Dictionary<string,object?>>> ControlLookup(string kind, string search, CancellationToken ct)
    {
        // Only the two kinds are accepted, so the table and alias inlined below come from fixed
        // strings.
        if (kind is not ("customers" or "materials") || search.Length > 100) throw new ArgumentException("Seçim araması geçersiz.");
        var customer = kind == "customers"; var alias = customer ? "c" : "m"; var table = customer ? "Cariler" : "Malzemeler"; var key = customer ? "CariId" : "MalzemeId";
        // Customers are filtered by the access scope; materials are not.
        var customerScope = customer ? ControlCustomerScope() : "1=1";
        // TOP(101) lets the caller tell that more than 100 matches exist. The wildcards ~, %, _
        // and [ are escaped with ~, so the search 50%_a becomes %50~%~_a% and matches those
        // characters literally.
        return Rows($"SELECT TOP(101) {alias}.{key} id,{alias}.Kodu code,{alias}.Adi name FROM dbo.{table} {alias} WHERE {alias}.SirketKodu=@company AND ({alias}.Kodu LIKE @search ESCAPE '~' OR {alias}.Adi LIKE @search ESCAPE '~') AND {customerScope} ORDER BY {alias}.Kodu,{alias}.{key}", null, ct, ("@company", company), ("@search", "%" + search.Replace("~", "~~").Replace("%", "~%").Replace("_", "~_").Replace("[", "~[") + "%"));
    }
    /// <summary>
    /// userId, ownOnly and hideUnapproved default to 0 and false, which leave OrderScope without
    /// those extra conditions.
    /// </summary>
    public OrderAnalysisStore(SqlConnection connection,string company,int timeout,CustomerAccess access,int userId=0,bool ownOnly=false,bool hideUnapproved=false)
    { this.connection=connection;this.company=company;this.timeout=timeout;this.access=access;this.userId=userId;this.ownOnly=ownOnly;this.hideUnapproved=hideUnapproved; }
    /// <summary>
    /// Every query goes through SqlRowReader.Read with the shared connection and timeout. The
    /// transaction is null for reads outside StockAnalysis and Termin.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Rows(string sql,SqlTransaction? t,CancellationToken ct,params(string Name,object? Value)[] args)=>SqlRowReader.Read(connection,t,sql,timeout,ct,args);

    internal async Task<object> Termin(bool commercial, CancellationToken ct, DateTime? from = null)
    {
        // Open received orders (Turu=2, Durumu 0 or null, realization state 0, 2 or null),
        // optionally from a start date. The trailing AND lets OrderScope be appended directly.
        const string scope = @"b.SirketKodu=@company AND b.Turu=2 AND ISNULL(b.Durumu,0)=0 AND (@from IS NULL OR b.Tarih>=@from) AND (b.GerceklesmeDurumu IN(0,2) OR b.GerceklesmeDurumu IS NULL) AND " ;
        DateTime? orderFrom = from is null ? null : from.Value.Date;
        // A start date is reduced to its date and must fall within the SQL Server datetime year
        // range.
        if (orderFrom is { Year: < 1753 or > 9998 }) throw new ArgumentException("Sipariş başlangıç tarihi geçersiz.");
        DbTransaction tr = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct); var t = (SqlTransaction)tr;
        try
        {
            var queryFrom = orderFrom;
            var warehouses = await Rows("SELECT AmbarKodu code,Adi name,RehberSira position FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND RehberSira IN(1,2) ORDER BY AmbarKodu", t, ct, ("@company", company), ("@from", queryFrom));
            // Takes the last warehouse with that RehberSira in AmbarKodu order, so if two
            // warehouses share a position, the higher code wins; no match gives an empty string.
            string First(int position) => Convert.ToString(warehouses.LastOrDefault(w => Number(w, "position") == position)?.GetValueOrDefault("code")) ?? "";
            string first = First(1), second = First(2);
            string stocks = access.Unrestricted ? "1=1" : "d.BolumKodu IN(" + (access.Departments.Count == 0 ? "NULL" : string.Join(',', access.Departments.Select(s => "N'" + s.Replace("'", "''") + "'"))) + ")";
            // The department filter sits in the LEFT JOIN condition, so materials with no visible
            // documents still appear, with Stock1 and Stock2 null. Only rows with positive
            // AnaMiktari are summed. Commercial materials (Turu 0) join only when commercial is
            // true.
            var materialRows = await Rows($@"SELECT TOP(50001) m.MalzemeId,m.Kodu,m.Adi,m.Brm1,m.Brm2,m.Brm2Carpan,
 SUM(CASE WHEN d.AmbarKodu=@first THEN d.AnaMiktari*d.GirisCikisKodu END) Stock1,
 SUM(CASE WHEN d.AmbarKodu=@second THEN d.AnaMiktari*d.GirisCikisKodu END) Stock2
FROM dbo.Malzemeler m LEFT JOIN dbo.BelgeDetaylari d ON d.MalzemeId=m.MalzemeId AND d.SirketKodu=@company AND d.AnaMiktari>0 AND {stocks}
WHERE m.SirketKodu=@company AND (m.Turu IN(2,3) OR (@commercial=1 AND m.Turu=0))
GROUP BY m.MalzemeId,m.Kodu,m.Adi,m.Brm1,m.Brm2,m.Brm2Carpan ORDER BY m.Kodu,m.MalzemeId", t, ct, ("@company", company), ("@first", first), ("@second", second), ("@commercial", commercial));
            if (materialRows.Count > 50000) throw new CardRuleException("Termin analizi 50.000 malzemeyi aşıyor; kısmi rapor verilmedi.", 409, null);
            var orderWhere = $"{scope}{OrderScope()}";
            var orders = await Rows($@"SELECT TOP(1001) b.SiparisId,b.No,b.Tarih,b.IstenilenTeslimTarihi,c.Adi CariAdi
FROM dbo.Siparisler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
WHERE {orderWhere}
ORDER BY b.IstenilenTeslimTarihi,b.SiparisId", t, ct, ("@company", company), ("@from", queryFrom));
            // Caps the order-by-material matrix: for example, 1000 orders × 600 materials =
            // 600,000 cells is rejected. The long cast keeps the product from overflowing int.
            if (orders.Count > 1000 || (long)orders.Count * materialRows.Count > 500000) throw new CardRuleException("Termin matrisi güvenli rapor boyutunu aşıyor; kısmi rapor verilmedi.", 409, null);
            // Open base quantity per order and material, excluding lines marked KalemSevkIptal. It
            // reuses orderWhere, which is why Cariler is joined as c.
            var demand = await Rows($@"SELECT d.SiparisId,d.MalzemeId,SUM(COALESCE(d.AnaMiktari,0)-COALESCE(d.GerceklesenAnaMiktar,0)) Quantity
FROM dbo.SiparisDetaylari d JOIN dbo.Siparisler b ON b.SiparisId=d.SiparisId AND b.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
WHERE {orderWhere}
 AND ISNULL(d.KalemSevkIptal,0)=0
GROUP BY d.SiparisId,d.MalzemeId", t, ct, ("@company", company), ("@from", queryFrom));
            // Demand rows without a material are dropped, and an order without Tarih uses
            // DateTime.MinValue before the rows go to OrderAnalysisRules.Calculate.
            var result = OrderAnalysisRules.Calculate(materialRows.Select(m => new TerminMaterial(Convert.ToInt32(m["MalzemeId"]), Text(m, "Kodu"), Text(m, "Adi"), Text(m, "Brm1"), Text(m, "Brm2"), Nullable(m, "Brm2Carpan"), Nullable(m, "Stock1"), Nullable(m, "Stock2"))), orders.Select(o => new TerminOrder(Convert.ToInt32(o["SiparisId"]), Text(o, "No"), Text(o, "CariAdi"), o.GetValueOrDefault("IstenilenTeslimTarihi") as DateTime?, o.GetValueOrDefault("Tarih") as DateTime? ?? DateTime.MinValue)), demand.Where(d => d["MalzemeId"] is not null).Select(d => new TerminDemand(Convert.ToInt32(d["SiparisId"]), Convert.ToInt32(d["MalzemeId"]), Number(d, "Quantity"))));
            await t.CommitAsync(ct);
            // The warehouse names are looked up with the same last-match rule as the codes, so
            // each code and name pair comes from one row.
            return new { result.Orders, result.Items, warehouses = new[] { new { code = first, name = warehouses.LastOrDefault(w => Number(w, "position") == 1)?.GetValueOrDefault("name") }, new { code = second, name = warehouses.LastOrDefault(w => Number(w, "position") == 2)?.GetValueOrDefault("name") } } };
        }
        finally { t.Dispose(); }
    }
    /// <summary>
    /// A missing key or null value becomes an empty string.
    /// </summary>
    internal static string Text(Dictionary<string,object?> row,string field)=>Convert.ToString(row.GetValueOrDefault(field))??"";
    /// <summary>
    /// Only a missing key or null gives null; a DBNull value is not null here and so becomes 0
    /// through Number.
    /// </summary>
    internal static decimal? Nullable(Dictionary<string,object?> row,string field)=>row.GetValueOrDefault(field) is null?null:Number(row,field);
}
