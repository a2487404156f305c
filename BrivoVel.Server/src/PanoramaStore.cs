/*
 * Loads transfer parameters and movement or document rows from SQL Server, filters them by the
 * current user's access rules, and turns a selected row into an XML request. The Parameter, Read
 * and Attempt queries add UPDLOCK/HOLDLOCK hints only when a transaction is passed, so the same
 * queries serve both plain browsing and locked transfer work. Around a transfer, Lock and Unlock
 * hold a session-level application lock per company, mode and id. GuardDate rejects dates in
 * locked periods, Attempt and Unresolved read the latest log header for a marker, Audit writes a
 * business log entry, and Mark flags movement rows as exported. Every query runs through Rows with
 * the shared connection and command timeout.
 */
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data.Common;

namespace BrivoVel.Server;
/// <summary>
/// db is the connection every query runs on, context supplies the company, user and access rules,
/// and timeout is the command timeout given to each query.
/// </summary>
internal sealed class PanoramaStore(SqlConnection db, BankContext context, int timeout) {
  private readonly SqlConnection connection = db;
  private readonly BankContext bank = context;
  private readonly int commandTimeout = timeout;

  /// <summary>
  /// Each row comes back as a column-name dictionary; tx may be null for reads outside a
  /// transaction.
  /// </summary>
  private Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction? tx, CancellationToken ct, params (string name, object? value)[] args) => SqlRowReader.Read(this.connection, tx, sql, this.commandTimeout, ct, args);

  internal async Task<List<PanoramaRow>> Parameters(CancellationToken ct) {
    var source = await this.Rows("SELECT * FROM dbo.PanaromaParametre ORDER BY Adi,Id", null, ct);
    return source.Select(r => new PanoramaRow(r)).ToList();
  }

  internal async Task<PanoramaRow> Parameter(int id, CancellationToken ct, SqlTransaction? tx = null) {
    // The lock hints are added only inside a transaction, so a parameter row read during a
    // transfer stays fixed until commit.
    var source = await this.Rows("SELECT * FROM dbo.PanaromaParametre" + (tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id", tx, ct, ("@id", id));
    // An unknown id yields no row and becomes an ArgumentException; SingleOrDefault would throw if
    // more than one row matched.
    var row = source.Select(r => new PanoramaRow(r)).SingleOrDefault() ?? throw new ArgumentException("Kaynak firma seçin.");
    // Only service versions 0 through 2 pass; the address goes through PanoramaWire.Address with
    // its result unused, so any exception it raises rejects the row.
    var v = row.Number("ServisVersiyonu"); if (v < 0 || v > 2) throw new ArgumentException("Panorama servis sürümü desteklenmiyor."); PanoramaWire.Address(row.Text("ServisAdresi"));
    // FirmaKodu must parse as a byte, so "300" fails, while DistKodu and Yil only need to parse as
    // int.
    if (!byte.TryParse(row.Text("FirmaKodu"), out _) || !int.TryParse(row.Text("DistKodu"), out _) || !int.TryParse(row.Text("Yil"), out _)) throw new ArgumentException("Firma, distribütör ve yıl tanımlarını kontrol edin.");
    return row;
  }

  /// <summary>
  /// An unrestricted user sees every row; otherwise each of the three codes must be empty or
  /// granted, and when hidden types exist, a row with no CariTuru value is hidden too.
  /// </summary>
  private bool Visible(PanoramaRow r) => this.bank.Access.Unrestricted || ((r.Text("BolumKodu") == "" || this.bank.Access.Departments.Contains(r.Text("BolumKodu"))) && (r.Text("YetkiKodu") == "" || this.bank.Access.Codes.Contains(r.Text("YetkiKodu"))) && (r.Text("CariYetkiKodu") == "" || this.bank.Access.Codes.Contains(r.Text("CariYetkiKodu"))) && (this.bank.Access.HiddenTypes.Count == 0 || (((IReadOnlyDictionary<string, object?>)r).GetValueOrDefault("CariTuru") is not null && !this.bank.Access.HiddenTypes.Contains((short)r.Number("CariTuru")))));

  internal async Task<List<PanoramaRow>> Read(PanoramaQuery q, PanoramaRow p, SqlTransaction? tx, CancellationToken ct, int id = 0) {
    var pin = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
    // End is moved to midnight after its date and compared with <, so an End at 14:00 on some day
    // still covers all of that day.
    var values = new[] { ("@company", (object)this.bank.Company), ("@start", (object)q.Start.Date), ("@end", (object)q.End.Date.AddDays(1)), ("@project", (object)p.Text("ProjeKodu")), ("@category", (object)p.Text("KategoriKodu")), ("@depot", (object)p.Text("DepoKodu").Trim()), ("@id", (object)id) };
    if (q.Mode is 11 or 17) {
      // Modes 11 and 17 read single movement rows from their own tables; every other mode reads
      // documents.
      var table = q.Mode == 11 ? "BankaHareketleri" : "CariHareketleri";
      var type = q.Mode == 11 ? "h.Turu<=4" : "h.Turu IN(38,6,16,75,76,67,63,69,68,91)";
      var join = q.Mode == 11 ? "LEFT JOIN dbo.BankaHesaplari k ON k.ID=h.BankaId AND k.SirketKodu=h.SirketKodu" : "";
      // In mode 11 the row's YetkiKodu comes from the joined BankaHesaplari row, in mode 17 from
      // the Cariler row, which changes what Visible checks.
      var access = q.Mode == 11 ? "k.YetkiKodu" : "c.YetkiKodu";
      // An unknown project code turns into 0 through COALESCE, so it matches only rows whose
      // ProjeId is 0.
      var rows = await this.Rows($"SELECT h.*,h.ID Id,c.Kodu CariKodu,c.Adi CariAdi,c.YetkiKodu CariYetkiKodu,c.Turu CariTuru,c.OzelAlanStr2 BayiKodu,{access} YetkiKodu,\r\ns.Kodu PlasiyerKodu,s.EslemeKodu PlasiyerKoduEsleme,cs.Kodu CariPlasiyerKodu,cs.EslemeKodu CariPlasiyerKoduEsleme\r\nFROM dbo.{table} h{pin}\r\nLEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=h.PlasiyerId AND s.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.Plasiyer cs ON cs.PlasiyerId=c.PlasiyerId AND cs.SirketKodu=h.SirketKodu\r\n{join}\r\nWHERE h.SirketKodu=@company AND (@id=0 OR h.ID=@id) AND h.Tarih>=@start AND h.Tarih<@end AND {type}\r\nAND h.ProjeId=COALESCE((SELECT TOP(1) Id FROM dbo.ProjeKodlari WHERE Kodu=@project AND SirketKodu=@company),0)\r\nORDER BY h.Tarih,h.ID", tx, ct, values);
      // TuruSozel is added to each visible row's dictionary in place, after filtering.
      return rows.Select(x => new PanoramaRow(x)).Where(Visible).Select(r => { ((Dictionary<string, object?>)r)["TuruSozel"] = MovementType((int)r.Number("Turu"), q.Mode); return r; }).ToList();
    }
    // Document modes depend on a category filter, so an empty KategoriKodu is rejected before
    // querying.
    if (string.IsNullOrWhiteSpace(p.Text("KategoriKodu"))) throw new ArgumentException("Kategori seçilmelidir. Kaynak firma tanımını kontrol edin.");
    // Mode 12 reads document types 7, 8 and 9; any other mode reaches here with type 3.
    var nativeTypes = q.Mode == 12 ? "7,8,9" : "3";
    // Lines with GirisCikisKodu 0 are left out, and the inner join to Malzemeler keeps only lines
    // whose material is in the chosen category.
    var lines = await this.Rows($"SELECT d.*,d.BelgeId Id,b.BolumKodu,b.YetkiKodu,c.YetkiKodu CariYetkiKodu,\r\nc.Kodu CariKodu,c.Adi CariAdi,s.Kodu PlasiyerKodu,s.EslemeKodu PlasiyerKoduEsleme,\r\nm.Kodu MalzemeKodu,m.Brm1 MalzemeBirim,m.Kategorikodu,m.YetkiKodu MalzemeYetkiKodu,\r\n(SELECT TOP(1) a.EntegrasyonKodu FROM dbo.MalzemeAmbarlari a WHERE a.SirketKodu=@company AND a.AmbarKodu=@depot) PanoramaDepotIntegrationCode\r\nFROM dbo.BelgeDetaylari d{pin}\r\nJOIN dbo.Belgeler b{pin} ON b.BelgeId=d.BelgeId AND b.SirketKodu=@company\r\nLEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=d.PlasiyerId AND s.SirketKodu=@company\r\nJOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company\r\nWHERE (@id=0 OR d.BelgeId=@id) AND d.Tarih>=@start AND d.Tarih<@end AND d.GirisCikisKodu<>0 AND d.Turu IN({nativeTypes}) AND m.Kategorikodu=@category\r\nORDER BY d.BelgeId,d.ID", tx, ct, values);
    var items = new List<PanoramaRow>();
    // Lines are grouped by document id and a document is kept only if all its lines pass Visible
    // and the material code check, so one hidden line drops the whole document. The header is
    // built from the first line and carries the lines plus summed totals, such as Net 100 and 50
    // giving 150.
    foreach (var group in lines.Select(x => new PanoramaRow(x)).GroupBy(r => r.Number("Id"))) { var visibleLines = group.ToList(); if (!visibleLines.Any(r => !this.Visible(r) || (!this.bank.Access.Unrestricted && r.Text("MalzemeYetkiKodu") != "" && !this.bank.Access.Codes.Contains(r.Text("MalzemeYetkiKodu"))))) { var row = new PanoramaRow(visibleLines[0]); ((Dictionary<string, object?>)row)["Lines"] = visibleLines; foreach (var field in new[] { "Net", "Kdv", "GenelTutar" }) ((Dictionary<string, object?>)row)[field] = visibleLines.Sum(r => r.Number(field)); items.Add(row); } }
    return items;
  }

  /// <summary>
  /// Codes not listed map to an empty text, which includes types 75, 76 and 69 that the mode 17
  /// query admits.
  /// </summary>
  private static string MovementType(int type, int mode) => mode == 11
    ? type switch { 1 => "Gelen Havale", 2 => "Gelen Eft", 3 => "Gönderilen Havale", 4 => "Gönderilen Eft", _ => "" }
    : type switch { 38 => "Dekont Fişi", 16 => "Cari Borç Fişi", 6 => "Cari Alacak Fişi", 63 => "Çek İade Bordrosu Müşteri Çeki İşlem", 64 => "Çek İade Bordrosu Borç Çeki İşlem", 67 => "Senet İade Bordrosu Müşteri Senedi İşlem", 68 => "Senet İade Bordrosu Borç Senedi İşlem", 77 => "Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..", 78 => "Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..", 91 => "Virman Fişi", _ => "" };

  internal XDocument Build(PanoramaQuery q, PanoramaRow p, PanoramaRow row) {
    // The transfer rules give the entity, version and items; each item becomes an entity element
    // and all of them are wrapped in one request built from the parameters.
    var document = PanoramaTransferRules.Build(q, p, row);
    return PanoramaWire.Request(p, document.Entity, document.Items.Select(item => PanoramaWire.Entity(document.Entity, document.Version, item)));
  }

  internal async Task GuardDate(DateTime date, int mode, SqlTransaction? tx, CancellationToken ct) {
    // Mode 11 checks module 7, mode 17 module 2, any other mode module 3, and -1 locks every
    // module; both period ends are inclusive.
    var locks = await this.Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,@module) AND Baslangic<=@date AND Bitis>=@date", tx, ct, ("@company", this.bank.Company), ("@module", mode == 11 ? 7 : mode == 17 ? 2 : 3), ("@date", date));
    // A date inside a locked period fails with 409 Conflict.
    if (locks.Count > 0) throw new CardRuleException("İlgili tarih kilitlenmiş; aktarılamaz.", StatusCodes.Status409Conflict);
  }

  /// <summary>
  /// With a caller transaction the entry commits or rolls back with it; without one, a local
  /// transaction is opened and committed so the entry is saved on its own.
  /// </summary>
  internal async Task Audit(int id, string text, CancellationToken ct, SqlTransaction? tx = null) { if (tx is not null) { await ErpBusinessLog.Write(this.connection, tx, this.commandTimeout, this.bank.Company, this.bank.UserId, this.bank.UserName, 0, 0, id, text, false, ct); return; } using var own = this.connection.BeginTransaction(); await ErpBusinessLog.Write(this.connection, own, this.commandTimeout, this.bank.Company, this.bank.UserId, this.bank.UserName, 0, 0, id, text, false, ct); await own.CommitAsync(ct); }

  internal async Task<Dictionary<string, object?>?> Attempt(string marker, CancellationToken ct, SqlTransaction? tx = null) {
    // The four headers for a marker are compared and the newest by Id wins.
    var rows = await this.Rows("SELECT TOP(1) Id,Header,Details FROM dbo.Log" + (tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company AND Header IN(@start,@ok,@reject,@retry) ORDER BY Id DESC", tx, ct, ("@company", this.bank.Company), ("@start", "Web App · " + marker + " START"), ("@ok", "Web App · " + marker + " SUCCESS"), ("@reject", "Web App · " + marker + " REJECTED"), ("@retry", "Web App · " + marker + " RETRY"));
    return rows.SingleOrDefault();
  }

  /// <summary>
  /// True only when the newest entry for the marker is START, meaning no later SUCCESS, REJECTED or
  /// RETRY entry followed it.
  /// </summary>
  internal async Task<bool> Unresolved(string marker, CancellationToken ct) { var row = await this.Attempt(marker, ct); return Convert.ToString(row?.GetValueOrDefault("Header")) == "Web App · " + marker + " START"; }

  /// <summary>
  /// Modes other than 11 and 17 have no movement row to flag and return without writing.
  /// </summary>
  internal async Task Mark(int mode, int id, SqlTransaction tx, CancellationToken ct) { if (mode is not (11 or 17)) return; var table = mode == 11 ? "BankaHareketleri" : "CariHareketleri"; await this.Rows("UPDATE dbo." + table + " SET DisProgramaAktarim=1,DisProgramaAktarimZamani=@now,DisProgramaAktarimYapan=@name WHERE ID=@id AND SirketKodu=@company", tx, ct, ("@now", DateTime.Now), ("@name", this.bank.UserName + " · Web App"), ("@id", id), ("@company", this.bank.Company)); }

  private string Resource(int mode, int id) => $"Allevik.Panorama:{this.bank.Company}:{mode}:{id}";

  internal async Task Lock(int mode, int id, CancellationToken ct) {
    // A zero timeout means no waiting: a negative result means the lock was not granted and
    // becomes 409 Conflict. The lock is owned by the session, so it outlives transactions until
    // Unlock releases it on this connection.
    var result = await this.Rows("DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0;SELECT @result Result", null, ct, ("@resource", Resource(mode, id))); if (Convert.ToInt32(result[0]["Result"]) < 0) throw new CardRuleException("Belge başka bir aktarımda işleniyor.", StatusCodes.Status409Conflict);
  }

  /// <summary>
  /// The same mode and id as Lock must be passed so the resource name matches.
  /// </summary>
  internal Task Unlock(int mode, int id, CancellationToken ct) => this.Rows("EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner='Session'", null, ct, ("@resource", Resource(mode, id)));
}
