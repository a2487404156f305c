namespace BrivoVel.Server;

using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

/// <summary>
/// An NCR card export: the files for the till, how many cards they hold, the rows left out with why, and the cards written.
/// </summary>
sealed record NcrPrepared(RetailAgentFile[] Files, int Count, string[] Warnings, object[] Items);

/// <summary>
/// The NCR POS store (program 10-2-3) behind NcrPosService: the till definitions (PerakendeKasalar, KasaTuru 3 "Ncr"),
/// the sales read from the till's CON*.log files booked as ERP receipts and invoices through NcrPosGraph, and the
/// product and customer card files sent to the till.
/// </summary>
sealed class NcrPosStore(SqlConnection c, RetailLabelContext context, int timeout)
{
  const int Ncr = 3;
  static readonly string[] Kinds = ["01", "02"];
  string Company => context.Scope.Company;
  internal static string S(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
  static int I(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToInt32(row[key], CultureInfo.InvariantCulture);
  Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(c, t, sql, timeout, ct, args);
  /// <summary>
  /// Checks the options before any file or row is touched: a till and its version, document types 01 (receipt) and
  /// 02 (invoice) only, a material code for each VAT rate, and a date range NcrPosRules.FileNames accepts.
  /// </summary>
  internal static void Validate(NcrOptions o)
  {
    if (o.Location <= 0 || string.IsNullOrEmpty(o.Version)) throw new ArgumentException("NCR kasa POS tanımını seçin.");
    if (o.Types is not { Length: > 0 } || o.Types.Any(t => !Kinds.Contains(t))) throw new ArgumentException("Aktarılacak NCR belge türlerini seçin.");
    if (string.IsNullOrWhiteSpace(o.Vat1) || string.IsNullOrWhiteSpace(o.Vat10) || string.IsNullOrWhiteSpace(o.Vat20)) throw new ArgumentException("KDV oranlarının malzeme kodlarını girin.");
    NcrPosRules.FileNames(o.Start, o.End);
  }
  internal async Task<object[]> Locations(CancellationToken ct) => (await Rows(null, "SELECT * FROM dbo.PerakendeKasalar WHERE KasaTuru=@type ORDER BY Id", ct, ("@type", Ncr))).Select(r => (object)new { Id = I(r, "Id"), Kodu = S(r, "Kodu"), Adi = S(r, "Adi"), NcrDosyaYolu = S(r, "NcrDosyaYolu"), GidenDosyaYolu = S(r, "GidenDosyaYolu"), Version = RetailPosStore.Version(r) }).ToArray();
  /// <summary>
  /// The till must be an NCR till and still carry the version the screen listed (RetailPosStore.Version of the row).
  /// Inside a transaction the row stays locked until commit.
  /// </summary>
  internal async Task<Dictionary<string, object?>> Location(int id, string version, SqlTransaction? t, CancellationToken ct)
  {
    var row = (await Rows(t, "SELECT * FROM dbo.PerakendeKasalar " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE Id=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("NCR kasa POS tanımı bulunamadı.", 404);
    if (I(row, "KasaTuru") != Ncr) throw new CardRuleException("Seçilen kasa NCR türünde değil.", 409);
    if (RetailPosStore.Version(row) != version) throw new CardRuleException("Kasa POS tanımı değişti. Ekranı yenileyin.", 409);
    return row;
  }
  /// <summary>
  /// The till's LogEncoding names the code page of its logs (a name or a number); empty means Windows-1254.
  /// </summary>
  static Encoding Text(string name) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return name.Trim().Length == 0 ? Encoding.GetEncoding(1254) : int.TryParse(name, out var page) ? Encoding.GetEncoding(page) : Encoding.GetEncoding(name.Trim()); }
  /// <summary>
  /// Decodes the files the agent read, keeps the chosen types inside the date range and numbers them from 1.
  /// </summary>
  internal NcrMovement[] Parse(RetailAgentJob job, Dictionary<string, object?> location, NcrOptions options)
  {
    var encoding = Text(S(location, "LogEncoding")); var today = DateTime.Today;
    return job.Files.SelectMany(f => NcrPosRules.Parse(encoding.GetString(f.Content), today)).Where(m => options.Types.Contains(m.Type) && m.Date.Date >= options.Start.Date && m.Date.Date <= options.End.Date).Select((m, i) => m with { Index = i + 1 }).ToArray();
  }
  /// <summary>
  /// A line's material: by barcode or by code (Options.Barcode), else the material coded for its VAT rate (1, 10, 20).
  /// Cancelled lines are left out. Codes not found are returned as missing.
  /// </summary>
  async Task<(NcrResolvedLine[] Lines, string[] Missing)> Resolve(NcrMovement m, NcrOptions o, Dictionary<string, Dictionary<string, object?>?> cache, SqlTransaction? t, CancellationToken ct)
  {
    var lines = new List<NcrResolvedLine>(); var missing = new List<string>();
    foreach (var line in m.Lines.Where(l => !l.Cancelled))
    {
      var code = o.Barcode ? line.Barcode.Trim() : line.Code;
      var material = await Material(code, o.Barcode, cache, t, ct);
      var fallback = line.Vat == 1 ? o.Vat1 : line.Vat == 10 ? o.Vat10 : line.Vat == 20 ? o.Vat20 : null;
      if (material is null && fallback is not null) material = await Material(fallback, false, cache, t, ct);
      if (material is null) { missing.Add(code); continue; }
      lines.Add(new NcrResolvedLine(line, I(material, "MalzemeId"), S(material, "Brm1")));
    }
    return (lines.ToArray(), missing.Distinct().ToArray());
  }
  async Task<Dictionary<string, object?>?> Material(string code, bool barcode, Dictionary<string, Dictionary<string, object?>?> cache, SqlTransaction? t, CancellationToken ct)
  {
    if (code.Length == 0) return null;
    if (cache.TryGetValue((barcode ? "b:" : "k:") + code, out var known)) return known;
    await using var q = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = timeout };
    var access = SqlAccessScope.Material(q, context.Access, "m");
    q.Parameters.AddWithValue("@company", Company); q.Parameters.AddWithValue("@code", code);
    q.CommandText = "SELECT TOP(1) m.MalzemeId,m.Kodu,m.Brm1 FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + (barcode ? "EXISTS(SELECT 1 FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.SirketKodu=m.SirketKodu AND b.Barkod=@code)" : "m.Kodu=@code") + " AND " + access + " ORDER BY m.MalzemeId";
    return cache[(barcode ? "b:" : "k:") + code] = (await MaterialService.Read(q, ct)).SingleOrDefault();
  }
  Task<List<Dictionary<string, object?>>> Booked(string key, SqlTransaction? t, CancellationToken ct) => Rows(t, "SELECT TOP(1) BelgeId,No FROM dbo.Belgeler " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE SirketKodu=@company AND Ozelkod=@key", ct, ("@company", Company), ("@key", key));
  /// <summary>
  /// The preview: each movement with its key, whether it is already booked (a Belgeler row with that Ozelkod) and the
  /// line codes no material answers.
  /// </summary>
  internal async Task<object> List(NcrMovement[] movements, NcrOptions options, CancellationToken ct)
  {
    var cache = new Dictionary<string, Dictionary<string, object?>?>(); var items = new List<object>();
    foreach (var m in movements)
    {
      var key = m.Key(options.Location, options.Merge); var booked = (await Booked(key, null, ct)).SingleOrDefault(); var (lines, missing) = await Resolve(m, options, cache, null, ct);
      items.Add(new { m.Index, Key = key, m.Type, m.Date, m.Total, m.Store, m.Terminal, m.Number, m.TaxId, m.Invoice, Lines = m.Lines, m.Notes, Booked = booked is not null, BookedNumber = booked is null ? null : S(booked, "No"), Missing = missing });
    }
    return new { Count = movements.Length, Items = items };
  }
  /// <summary>
  /// Books every movement not booked yet, in one serializable transaction: the till's customer (or the customer whose
  /// tax or national id the receipt carries), warehouse and salesperson, a number from the standard template of its
  /// invoice type (the key when there is none), and the graph NcrPosGraph builds. Before commit the caller's check runs
  /// again, so a changed session books nothing.
  /// </summary>
  internal async Task<object> Execute(NcrMovement[] movements, NcrOptions options, bool archive, Func<CancellationToken, Task> again, CancellationToken ct)
  {
    await using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
    var t = (SqlTransaction)tx;
    try
    {
      var location = await Location(options.Location, options.Version, t, ct);
      var till = (await Rows(t, "SELECT TOP(1) * FROM dbo.Cariler WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariId", ct, ("@company", Company), ("@code", S(location, "CariKodu")))).SingleOrDefault() ?? throw new CardRuleException("Kasa POS tanımındaki cari hesap bulunamadı.", 409);
      var warehouse = (await Rows(t, "SELECT TOP(1) ID,AmbarKodu FROM dbo.Ambarlari WHERE SirketKodu=@company AND AmbarKodu=@code ORDER BY ID", ct, ("@company", Company), ("@code", S(location, "AmbarKodu")))).SingleOrDefault() ?? throw new CardRuleException("Kasa POS tanımındaki ambar bulunamadı.", 409);
      var salesperson = S(location, "SatisTemsilcisiKodu").Length == 0 ? 0 : I((await Rows(t, "SELECT TOP(1) PlasiyerId FROM dbo.Plasiyer WHERE SirketKodu=@company AND Kodu=@code ORDER BY PlasiyerId", ct, ("@company", Company), ("@code", S(location, "SatisTemsilcisiKodu")))).SingleOrDefault() ?? throw new CardRuleException("Kasa POS tanımındaki satış temsilcisi bulunamadı.", 409), "PlasiyerId");
      var actor = new ImportedRecordActor(Company, context.Department, context.Scope.UserId, context.UserName, DateTime.Now);
      var cache = new Dictionary<string, Dictionary<string, object?>?>(); var booked = new List<object>(); var skipped = new List<object>();
      foreach (var m in movements)
      {
        var key = m.Key(options.Location, options.Merge);
        if ((await Booked(key, t, ct)).Count > 0) { skipped.Add(new { m.Index, Key = key, Reason = "Daha önce aktarılmış." }); continue; }
        var (lines, missing) = await Resolve(m, options, cache, t, ct);
        if (missing.Length > 0) throw new CardRuleException(key + ": " + string.Join(", ", missing) + " kodlu malzeme bulunamadı.", 409);
        if (lines.Length == 0) { skipped.Add(new { m.Index, Key = key, Reason = "İptal edilmemiş satırı yok." }); continue; }
        var customer = m.TaxId.Length == 0 ? till : (await Rows(t, "SELECT TOP(1) * FROM dbo.Cariler WHERE SirketKodu=@company AND (VergiNo=@tax OR TckNo=@tax) ORDER BY CariId", ct, ("@company", Company), ("@tax", m.TaxId))).SingleOrDefault() ?? till;
        var type = m.Type == "02" ? 8 : 7;
        await ErpDocumentDateLock.Demand(c, t, Company, 3, m.Date, "Fatura", timeout, ct);
        var number = await ErpAutomaticNumbering.Next(c, t, new(Company, context.Scope.UserId, context.Department, 3, type), timeout, ct);
        if (number.Length == 0) number = key;
        var graph = NcrPosGraph.Build(m, key, number, I(customer, "CariId"), I(warehouse, "ID"), S(warehouse, "AmbarKodu"), salesperson, customer.GetValueOrDefault("Efatura") is true, S(customer, "EfaturaSenaryoText"), archive, lines, actor, options.Merge);
        var ids = await ErpImportedRecordGraphWriter.Write(c, t, Company, graph, timeout, ct, true);
        await ErpBusinessLog.Write(c, t, timeout, Company, context.Scope.UserId, context.UserName, 10, Ncr, ids[0], "NCR POS Aktarımı", true, ct, details: "Kaynak: " + key);
        booked.Add(new { m.Index, Key = key, Number = number, Id = ids[0] });
      }
      await again(ct);
      await t.CommitAsync(ct);
      return new { Count = booked.Count, Items = booked, Skipped = skipped };
    }
    catch { if (t.Connection is not null) await t.RollbackAsync(CancellationToken.None); throw; }
  }
  /// <summary>
  /// Builds the card files for the till: Mode 1 the customers (CARI.DAT), any other the products with one card per
  /// barcode (STOK.DAT), priced at the retail price the NCR way. With Changed only cards added or edited since Since.
  /// A card NcrPosRules refuses becomes a "Kodu: message" warning.
  /// </summary>
  internal async Task<NcrPrepared> Export(NcrRequest input, Dictionary<string, object?> company, CancellationToken ct)
  {
    var lines = new List<string>(); var warnings = new List<string>(); var items = new List<object>();
    await using var q = new SqlCommand { Connection = c, CommandTimeout = timeout };
    q.Parameters.AddWithValue("@company", Company);
    if (input.Changed) { if (input.Since.Year is < 1753 or >= 9999) throw new ArgumentException("Değişiklik başlangıç tarihini seçin."); q.Parameters.AddWithValue("@since", input.Since); }
    string Since(string alias) => input.Changed ? " AND (" + alias + ".EklemeZamani>=@since OR " + alias + ".DuzeltmeZamani>=@since)" : "";
    if (input.Mode == 1)
    {
      q.CommandText = "SELECT c.* FROM dbo.Cariler c WHERE c.SirketKodu=@company AND ISNULL(c.Aktif,1)=1" + Since("c") + " ORDER BY c.Kodu,c.CariId";
      foreach (var row in await SqlRowReader.Read(q, ct))
      {
        try { lines.AddRange(NcrPosRules.Customer(S(row, "Kodu"), S(row, "Adi"), S(row, "Adres"), S(row, "Tel1"), S(row, "VergiDairesi"), S(row, "VergiNo"))); items.Add(new { Kodu = S(row, "Kodu"), Adi = S(row, "Adi") }); }
        catch (ArgumentException e) { warnings.Add(S(row, "Kodu") + ": " + e.Message); }
      }
    }
    else
    {
      var access = SqlAccessScope.Material(q, context.Access, "m");
      q.CommandText = "SELECT m.*,b.Barkod ExportBarcode FROM dbo.Malzemeler m JOIN dbo.MalzemeBarkodlari b ON b.MalzemeId=m.MalzemeId AND b.SirketKodu=m.SirketKodu WHERE m.SirketKodu=@company AND m.Aktif=1 AND b.Barkod IS NOT NULL AND b.Barkod<>N'' AND " + access + Since("m") + " ORDER BY m.MalzemeId,b.ID";
      var price = new ErpPricingService(c, Company, timeout); var prices = new Dictionary<int, decimal>(); var now = DateTime.Now;
      foreach (var row in await MaterialService.Read(q, ct))
      {
        var id = I(row, "MalzemeId");
        // The till's barcode field is 20 digits: a scale barcode such as 27xxxxx comes out as 13 zeros and the weight prefix.
        try { if (row.GetValueOrDefault("Kdv") is null) throw new ArgumentException("KDV oranı tanımlı değil."); if (!prices.TryGetValue(id, out var amount)) prices[id] = amount = await price.RetailTransferPrice(row, company, false, now, null, ct, true); var barcode = S(row, "ExportBarcode").Trim().PadLeft(20, '0'); lines.AddRange(NcrPosRules.Product(S(row, "Kodu"), S(row, "Adi"), barcode, amount, Convert.ToDecimal(row["Kdv"], CultureInfo.InvariantCulture), input.WeightPrefix)); items.Add(new { Kodu = S(row, "Kodu"), Adi = S(row, "Adi"), Barkod = barcode, Fiyat = amount }); }
        catch (ArgumentException e) { warnings.Add(S(row, "Kodu") + ": " + e.Message); } catch (CardRuleException e) { warnings.Add(S(row, "Kodu") + ": " + e.Message); }
      }
    }
    var body = lines.Count == 0 ? "" : string.Join("\r\n", lines) + "\r\n";
    return new([new RetailAgentFile(input.Mode == 1 ? "CARI.DAT" : "STOK.DAT", Encoding.ASCII.GetBytes(body), "raw")], items.Count, [.. warnings], [.. items]);
  }
  /// <summary>
  /// Records a delivered card file once per job in the business log, as the other till transfers do.
  /// </summary>
  internal async Task CompleteExport(RetailAgentJob job, CancellationToken ct)
  {
    await using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
    var t = (SqlTransaction)tx;
    try
    {
      const string title = "Yerel NCR POS Kart Aktarımı";
      var exists = (await Rows(t, "SELECT TOP(1) 1 x FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketKodu=@company AND Header=@header AND Details LIKE @marker", ct, ("@user", context.Scope.UserId), ("@company", Company), ("@header", "Web App · " + title), ("@marker", "%Yerel İş: " + job.Id.ToString("N") + "%"))).Count > 0;
      if (!exists) await ErpBusinessLog.Write(c, t, timeout, Company, context.Scope.UserId, context.UserName, 10, Ncr, 0, title, false, ct, details: "Yerel İş: " + job.Id.ToString("N"));
      await t.CommitAsync(ct);
    }
    catch { if (t.Connection is not null) await t.RollbackAsync(CancellationToken.None); throw; }
  }
}
