/*
 * Serves the incoming e-invoice grid and single-invoice reads for the active company, and lists
 * the users an invoice can be assigned to. Each entry point first runs Authorize, which loads the
 * menu context and, for non-admins, checks user flags in the system database; AssignmentUsers also
 * requires AuthorizeArchive. Invoice queries then run on a company connection, with FiscalYear
 * optionally limiting results to the active company year. Demo mode skips the database and returns
 * empty or not-found results. Each method opens its own connection and disposes it before
 * returning.
 */
using System.Data;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed partial class IncomingInvoiceService
{
    private FormMenu _menu;
    private ErpIdentityService _identities;
    private ErpDatabaseSettings _settings;
    private Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private IErpElectronicTransport? _transport;
    private IErpUblSigner? _signer;
    /// <summary>
    /// Each of these read-only properties returns one of three injected fields and holds no state
    /// of its own.
    /// </summary>
    private FormMenu Context=>_menu;private FormMenu _context=>_menu;private ErpDatabaseSettings o=>_settings;private ErpDatabaseSettings _options=>_settings;private ErpIdentityService access=>_identities;private FormMenu companyContext=>_menu;private ErpDatabaseSettings settings=>_settings;private FormMenu Menu=>_menu;private ErpDatabaseSettings Settings=>_settings;private ErpIdentityService Identity=>_identities;
    /// <summary>
    /// Resolves a user by id and throws ArgumentException when none exists. It throws
    /// ErpAccessDeniedException when the user may not use the active company, which lets callers
    /// tell the two failures apart.
    /// </summary>
    private async Task<ErpIdentity> AssignmentUser(
    int id,
    CancellationToken ct)
    {
        ErpIdentity user = await _identities.FindAsync(id, ct) ?? throw new ArgumentException("Atanacak kullanıcı bulunamadı.");
        bool  allowed = await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct);
        if(!allowed)
        {
            throw new ErpAccessDeniedException();
        }
        return user;
    }
    /// <summary>
    /// Builds the assignable-user list only when both Authorize and AuthorizeArchive pass. Up to
    /// 500 named users are read in full-name order, each is checked against the active company, and
    /// denied users are dropped silently. A missing user still raises ArgumentException out of the
    /// loop. The result has the shape {users:[{id,userName,fullName}]}.
    /// </summary>
    internal async Task<object> AssignmentUsers(
    CancellationToken ct)
    {
        await Authorize(ct);
        await AuthorizeArchive(ct);
        SqlConnection system = _menu.SistemBaglantisiOlustur();
        try
        {
            await system.OpenAsync(ct);
            // The TOP(500) cap applies before the company check, so the final list can be shorter
            // than 500 even when more users qualify.
            var  result = (await SqlRowReader.Read(system,null,"SELECT TOP(500) ID FROM dbo.Kullanicilar WHERE KullaniciAdi IS NOT NULL AND KullaniciAdi<>\'\' ORDER BY AdiSoyadi",_settings.CommandTimeoutSeconds,ct));
            List<object> users = new List<object>();
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows = result;
            foreach(System.Collections.Generic.Dictionary<string,object>row in rows)
            {
                try
                {
                    ErpIdentity user = await AssignmentUser((Convert.ToInt32(row["ID"])),ct);
                    users.Add(new{id=(user.Id),userName=(user.UserName),fullName=(user.DisplayName)});
                }
                catch(ErpAccessDeniedException)
                {
                }
            }
            return new{users=(users)};
        }
        finally
        {
            if(system!=null)
            {
                ((IDisposable)system).Dispose();
            }
        }
    }
    public IncomingInvoiceService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    IErpElectronicTransport? transport=null,
    IErpUblSigner? signer=null)
    {
        _menu = menu;
        _identities = identities;
        _settings = settings;
        _configuration = configuration;
        _transport = transport;
        _signer = signer;
    }
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is true.
    /// GetValue&lt;bool&gt; yields false when the key is absent, so demo mode then depends only on
    /// Configured.
    /// </summary>
    internal Boolean Demo
    {
        get
        {
            return (!( _settings.Configured)) || Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>( _configuration,"Platform:ForceDemo");
        }
    }
    internal async Task Authorize(
    CancellationToken ct)
    {
        // In demo mode the menu is never loaded, so callers must not read AktifKullanici after a
        // demo return.
        if(Demo)
        {
            return;
        }
        // Loads the menu context, which must happen before AktifKullanici and SirketNo are read
        // below.
        await _menu.YukleAsync(ct);
        await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo,ct,MenuCode);
        if(!_menu.AktifKullanici.Admin)
        {
            using(SqlConnection c = _menu.SistemBaglantisiOlustur())
            {
                await c.OpenAsync(ct);
                var rows = await SqlRowReader.Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user",_settings.CommandTimeoutSeconds,ct,("@user",_menu.AktifKullanici.Id));
                // Denies non-admins whose row has the flag set to true. A missing row, NULL or
                // false lets the call through.
                if(rows.Any(r => r.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed))
                {
                    throw new ErpAccessDeniedException();
                }
            }
        }
    }
    /// <summary>
    /// Returns the active company year when the company row's setting is true. It returns null,
    /// meaning no year limit, when the value is NULL, false or not a bool. If no company row
    /// exists, row[0] throws ArgumentOutOfRangeException.
    /// </summary>
    internal async Task<int?> FiscalYear(
    CancellationToken ct)
    {
        SqlConnection system = _menu.SistemBaglantisiOlustur();
        try
        {
            await system.OpenAsync(ct);
            var  result = (await SqlRowReader.Read(system,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",_settings.CommandTimeoutSeconds,ct,("@id",_menu.AktifSirket.Id)));
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> row = result;
            Object? onlyFiscalYear = row[0x00].GetValueOrDefault("GelenEfaturaSadeceMaliYilKayitlariGorunsun");
            Boolean allYears = !(onlyFiscalYear is bool)||!((bool)onlyFiscalYear);
            int? year;
            if(allYears)
            {
                year=null;
            }
            else
            {
                year = _menu.AktifSirket.Year;
            }
            return year;
        }
        finally
        {
            if(system!=null)
            {
                ((IDisposable)system).Dispose();
            }
        }
    }
    /// <summary>
    /// Admins pass without a query. For other users, the first permission row by Id for MenuCode is
    /// used; it is matched by group when GroupId is above zero and by user id otherwise, since a
    /// null GroupId becomes 0. Access is denied unless Duzenle is true.
    /// </summary>
    internal async Task AuthorizeArchive(
    CancellationToken ct)
    {
        if(_menu.AktifKullanici.Admin)
        {
            return;
        }
        SqlConnection system = _menu.SistemBaglantisiOlustur();
        try
        {
            await system.OpenAsync(ct);
            var rows = await SqlRowReader.Read(system,null,"SELECT TOP(1) Duzenle FROM dbo.KullaniciYetkileri WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id",_settings.CommandTimeoutSeconds,ct,("@program",MenuCode),("@group",_menu.AktifKullanici.GroupId.GetValueOrDefault()),("@user",_menu.AktifKullanici.Id));
            if(!rows.Any(r => r.GetValueOrDefault("Duzenle") is bool edit && edit))
            {
                throw new ErpAccessDeniedException();
            }
        }
        finally
        {
            if(system!=null)
            {
                ((IDisposable)system).Dispose();
            }
        }
    }
    /// <summary>
    /// Loads one invoice visible to the active company, including rows with a NULL SirketKodu.
    /// HOLDLOCK keeps the read locks until transaction t ends, when one is given. No row gives a
    /// 404 CardRuleException, and more than one makes SingleOrDefault throw.
    /// </summary>
    internal async Task<Dictionary<string,object?>>Row(
    SqlConnection c,
    SqlTransaction? t,
    int id,
    CancellationToken ct)
    {
        var  result = (await SqlRowReader.Read(c,t,"SELECT * FROM dbo.EfaturalarGelen WITH(HOLDLOCK) WHERE Id=@id AND (SirketKodu=@company OR SirketKodu IS NULL)",_settings.CommandTimeoutSeconds,ct,("@id",id),("@company",_menu.SirketNo)));
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows = result;
        Dictionary<string, object?> row = rows.SingleOrDefault() ?? throw new CardRuleException("Gelen fatura bulunamadı veya bu şirkete ait değil.",404,default);
        int? year = await FiscalYear(ct);
        // With a year limit active, an invoice from another year is denied. So is one with no
        // IssueDate, because issued?.Year is then null and never equals the limit.
        if(year.HasValue)
        {
            DateTime? issued = row.GetValueOrDefault("IssueDate") as DateTime?;
            if(issued?.Year != year)
            {
                throw new ErpAccessDeniedException();
            }
        }
        return row;
    }
    /// <summary>
    /// Fingerprints a row as a 64-character uppercase hex SHA-256 of its JSON form. A change in any
    /// column, including ones not returned to the client, gives a new value.
    /// </summary>
    internal static string Version(
    Dictionary<string,object?> row)
    {
        return Convert.ToHexString((System.Security.Cryptography.SHA256.HashData((System.Text.Json.JsonSerializer.SerializeToUtf8Bytes<System.Collections.Generic.Dictionary<string, object?>>(row)))));
    }
    /// <summary>
    /// Returns the stored UBL bytes. A missing value, a non-byte[] value or an empty array gives a
    /// 409 telling the user the files have not been fetched yet.
    /// </summary>
    internal static byte[] Bytes(
    Dictionary<string,object?> row)
    {
        byte[]? data = row.GetValueOrDefault("XmlUbl") as byte[];
        if(data!=null && data.Length>0)
        {
            return data;
        }
        throw new CardRuleException("UBL dosyası henüz indirilmemiş. Dosyaları Al komutunu kullanın.",409,default);
    }
    /// <summary>
    /// Computes the version over the full row but returns only the grid columns plus four note,
    /// approval and assignment fields.
    /// </summary>
    internal async Task<object>Record(
    int id,
    CancellationToken ct)
    {
        await Authorize(ct);
        if(Demo)
        {
            throw new CardRuleException("Örnek belge yok.",404,default);
        }
        SqlConnection c = _menu.SirketBaglantisiOlustur();
        try
        {
            await c.OpenAsync(ct);
            Dictionary<string, object?> row = await Row(c,null,id,ct);
            return new{id=(id),version=(Version(row)),row=(row.Where(p => Columns.Any(col => col.Field==p.Key) || p.Key is "OzelNot" or "YoneticiOnayi" or "IptalDetayi" or "AtananKullaniciAdi").ToDictionary(p => p.Key, p => p.Value))};
        }
        finally
        {
            if(c!=null)
            {
                ((IDisposable)c).Dispose();
            }
        }
    }
    internal async Task<object>Read(
    IncomingInvoiceRequest request,
    CancellationToken ct)
    {
        // Maps each grid field to "number" or "text" for GridSqlFilters. It also serves as the
        // list of names Sort may take, because Sort is concatenated into ORDER BY.
        System.Collections.Generic.Dictionary<string, string> fields = Columns.ToDictionary(p => p.Field, t => t.Format==("number")?("number"):("text"));
        fields["id"]=("number");
        // Rejects bad paging, unknown sort fields, searches over 100 characters and reversed
        // ranges. A null From or To makes the From>To comparison false. To cannot be
        // DateOnly.MaxValue, because AddDays(1) below would overflow.
        if(request.Page<1||request.Page>100000||request.PageSize<1||request.PageSize>100||!fields.ContainsKey(request.Sort)||request.Search?.Length>100||request.From>request.To||request.To==DateOnly.MaxValue||request.Status is not ("all" or "unread" or "unprinted" or "unsaved" or "archive" or "includingArchive" or "mine"))
        {
            throw new ArgumentException("Gelen fatura filtresi geçersiz.");
        }
        await Authorize(ct);
        if(Demo)
        {
            return new{items=(System.Array.Empty<object>()),total=(0),demo=(true),columns=(Columns),version=("demo"),counts=(System.Array.Empty<object>())};
        }
        SqlConnection c = _menu.SirketBaglantisiOlustur();
        try
        {
            await c.OpenAsync(ct);
            // Reads the table's actual columns, so grid fields missing from this database project
            // as NULL instead of failing the query.
            var columnRows = await SqlRowReader.Read(c,null,"SELECT name FROM sys.columns WHERE object_id=OBJECT_ID('dbo.EfaturalarGelen')",_settings.CommandTimeoutSeconds,ct);
            HashSet<string> available = columnRows.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if(!available.Contains("Id")||!available.Contains("SirketKodu"))
            {
                throw new CardRuleException("Gelen fatura ERP tablosu bulunamadı.",409,default);
            }
            // For a Field FaturaNo that exists and a Field X that does not, this yields "Id AS
            // id,[FaturaNo] AS [FaturaNo],NULL AS [X]".
            string projection = "Id AS id," + string.Join(',', Columns.Select(col => (available.Contains(col.Field) ? "[" + col.Field + "]" : "NULL") + " AS [" + col.Field + "]"));
            using SqlCommand q = new SqlCommand("", c){CommandTimeout=_settings.CommandTimeoutSeconds};
            // Receives q so it can work on the same command, and returns a condition spliced into
            // every WHERE below.
            string filter = GridSqlFilters.Build(request.Filters, q, fields);
            q.Parameters.AddWithValue("@company", _menu.SirketNo);
            q.Parameters.AddWithValue("@user", _menu.AktifKullanici.UserName);
            q.Parameters.AddWithValue("@search", request.Search ?? "");
            q.Parameters.AddWithValue("@from", request.From is DateOnly from ? (object)from.ToDateTime(TimeOnly.MinValue) : DBNull.Value);
            // The upper bound is exclusive midnight after To, so a To on the 31st keeps invoices
            // issued at any time that day.
            q.Parameters.AddWithValue("@until", request.To is DateOnly to ? (object)to.AddDays(1).ToDateTime(TimeOnly.MinValue) : DBNull.Value);
            int? year = await FiscalYear(ct);
            q.Parameters.AddWithValue("@year", year.HasValue ? (object)year.Value : DBNull.Value);
            // "all" and any other value fall to the default, which hides archived rows;
            // "includingArchive" shows everything.
            string status = request.Status switch
            {
                "unread" => "ISNULL(Okundu,0)=0",
                "unprinted" => "ISNULL(Yazdirildi,0)=0",
                "unsaved" => "ISNULL(Kaydedildi,0)=0",
                "archive" => "Arsivlendi=1",
                "includingArchive" => "1=1",
                "mine" => "AtananKullaniciAdi=@user",
                _ => "ISNULL(Arsivlendi,0)=0"
            };
            // The scope CTE limits rows to the company and projects the grid columns. The data CTE
            // applies status, year, date range, search and grid filters. The count, page and sums
            // queries all reuse this text.
            string baseSql = "WITH scope AS(SELECT " + projection + " FROM dbo.EfaturalarGelen WHERE (SirketKodu=@company OR SirketKodu IS NULL)), data AS(SELECT * FROM scope WHERE " + status + " AND (@year IS NULL OR YEAR(IssueDate)=@year) AND (@from IS NULL OR IssueDate>=@from) AND (@until IS NULL OR IssueDate<@until) AND (@search=N'' OR CHARINDEX(@search,FaturaNo)>0 OR CHARINDEX(@search,GonderenUnvani)>0 OR CHARINDEX(@search,GonderenVkno)>0) AND " + filter + ") ";
            q.CommandText = baseSql + "SELECT COUNT(*) FROM data";
            int total = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
            // Sorting ties break on id so pages stay stable. For example, page 3 with size 50
            // skips 100 rows.
            q.CommandText = baseSql + "SELECT * FROM data ORDER BY [" + request.Sort + "] " + (request.Descending ? "DESC" : "ASC") + ",id OFFSET @skip ROWS FETCH NEXT @size ROWS ONLY";
            // These parameters are added after the count query has run and stay on the command for
            // the later queries.
            q.Parameters.AddWithValue("@skip", (request.Page - 1) * request.PageSize);
            q.Parameters.AddWithValue("@size", request.PageSize);
            List<Dictionary<string, object?>> items = new List<Dictionary<string, object?>>();
            using(SqlDataReader reader = await q.ExecuteReaderAsync(ct))
            {
                while(await reader.ReadAsync(ct))
                {
                    Dictionary<string, object?> item = new Dictionary<string, object?>();
                    for(int i = 0; i < reader.FieldCount; i++)
                    {
                        item[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    items.Add(item);
                }
            }
            // The month counts keep status, fiscal year and grid filters but ignore search and
            // date range, and they skip rows without an IssueDate.
            q.CommandText = "WITH scope AS(SELECT " + projection + " FROM dbo.EfaturalarGelen WHERE (SirketKodu=@company OR SirketKodu IS NULL)) SELECT YEAR(IssueDate) [year],MONTH(IssueDate) [month],COUNT(*) [count] FROM scope WHERE " + status + " AND (@year IS NULL OR YEAR(IssueDate)=@year) AND IssueDate IS NOT NULL AND " + filter + " GROUP BY YEAR(IssueDate),MONTH(IssueDate)";
            List<Dictionary<string, object?>> counts = new List<Dictionary<string, object?>>();
            using(SqlDataReader reader = await q.ExecuteReaderAsync(ct))
            {
                while(await reader.ReadAsync(ct))
                {
                    counts.Add(new Dictionary<string, object?>{["year"] = reader.GetInt32(0), ["month"] = reader.GetInt32(1), ["count"] = reader.GetInt32(2)});
                }
            }
            // Totals are computed per currency over the same filtered set as the page. missing
            // counts rows lacking any of the three local amounts.
            q.CommandText = baseSql + "SELECT CurrencyCode currency,COUNT(*) [count],SUM(CASE WHEN NetTutarYerel IS NULL OR KdvTutarYerel IS NULL OR GenlTutarYerel IS NULL THEN 1 ELSE 0 END) missing,SUM(ISNULL(TaxExclusiveAmount,0)) net,SUM(ISNULL(PayableAmount,0)) total,SUM(ISNULL(NetTutarYerel,0)) localNet,SUM(ISNULL(KdvTutarYerel,0)) localTax,SUM(ISNULL(GenlTutarYerel,0)) localTotal,SUM(ISNULL(DigerVergiler,0)) otherTaxes FROM data GROUP BY CurrencyCode";
            List<Dictionary<string, object?>> sums = new List<Dictionary<string, object?>>();
            using(SqlDataReader reader = await q.ExecuteReaderAsync(ct))
            {
                while(await reader.ReadAsync(ct))
                {
                    Dictionary<string, object?> sum = new Dictionary<string, object?>();
                    for(int i = 0; i < reader.FieldCount; i++)
                    {
                        sum[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    sums.Add(sum);
                }
            }
            // Unlike Record, this version is the user and company id pair, not a content hash.
            return new{items=(items),total=(total),demo=(false),sums=(sums),columns=(Columns),version=($"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}"),counts=(counts)};
        }
        finally
        {
            if(c!=null)
            {
                ((IDisposable)c).Dispose();
            }
        }
    }
    /// <summary>
    /// Used as the program key in permission lookups and passed to CustomersAsync.
    /// </summary>
    internal const String MenuCode = "16-1-1";
}
