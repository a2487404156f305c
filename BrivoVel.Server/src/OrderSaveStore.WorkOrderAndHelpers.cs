/*
 * Creates a production work order for one order line inside the caller's SQL transaction, and
 * holds small conversion helpers for the order save store. CreateWorkOrder first looks for an
 * in-use production recipe for the line's material. If there is exactly one, it writes a
 * recipe-based work order row directly. If there are none, it takes the first active product tree
 * and hands the work order to ProductTreeWorkOrderWriter, which is given a callback that checks
 * each child material card. HOLDLOCK on the recipe, tree and quality-set reads keeps those rows
 * stable until transaction t ends.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Globalization;
namespace BrivoVel.Server;
internal sealed partial class OrderSaveStore {
    private async Task<int> CreateWorkOrder(SqlTransaction t, OrderGraph graph, Dictionary<string, object?> line, OrderWorkflowLine selection, OrderWorkflowInput input, CancellationToken ct) {
        // With no options supplied, timing is -1, the quality set id is 0, and the urgent, quality
        // and serial/lot flags are off.
        var options = input.WorkOrder ?? new OrderWorkOrderOptions(false, -1, false, 0, false);
        // Timing must be between -1 and 2, and a quality set id of 0 means none was chosen.
        if (options.Timing is < -1 or > 2 || options.QualitySetId < 0) throw new ArgumentException("İş emri seçenekleri geçersiz.");
        var material = (int)N(line, "MalzemeId"); var now = DateTime.Now; var user = context.UserName + " · Web App";
        var h = graph.Header;
        // The main quantity is the ordered quantity times this factor, so 5 units with a factor of
        // 12 gives 60.
        var factor = N(line, "BrmCarpani"); if (factor <= 0) throw new CardRuleException("İş emri için geçerli birim çarpanı gerekli.", 409);
        var recipes = await Rows(t, "SELECT * FROM dbo.UretimReceteleri WITH(HOLDLOCK) WHERE MalzemeId=@id AND Aktif=1 AND Kullanimda=1 AND SirketKodu=@company ORDER BY ReceteId",
            ct, ("@id", material), ("@company", context.Company));
        // Two or more in-use recipes make the source recipe ambiguous and fail with 409. Zero
        // recipes fall through to the product-tree path below.
        if (recipes.Count > 1) throw new CardRuleException("Birden çok kullanımda üretim reçetesi var; kaynak reçete seçimi belirsiz.", 409);
        if (recipes.Count == 1) {
            var recipeData = new Dictionary<string, object?> {
                ["Aciklama"] = input.Description, ["AnaMiktari"] = selection.Quantity * factor, ["BrmCarpani"] = factor,
                ["Miktar"] = selection.Quantity, ["Brm"] = S(line, "Brm"), ["BrmSira"] = (int)N(line, "BrmSira"),
                ["SirketKodu"] = context.Company, ["MalzemeId"] = material, ["Tarih"] = now, ["BolumKodu"] = S(h, "BolumKodu"), ["BelgeNo"] = S(h, "No"),
                ["Durumu"] = 0, ["OrtakRecete"] = false, ["MiktarBasinaLotveKaliteKontrololsun"] = options.Quality,
                ["AmbarId"] = (int)N(h, "AmbarId"), ["Kapatildi"] = false, ["No"] = "SP_" + S(h, "No"), ["Ozelkod"] = "Sipariş",
                ["ReceteId"] = (int)N(recipes[0], "ReceteId"), ["SiparisId"] = (int)N(h, "SiparisId"), ["CariId"] = (int)N(h, "CariId"), ["SiparisDetayId"] = selection.Id
            };
            // The planned start is midnight of the due date, and the planned end keeps the full
            // due timestamp.
            if (h.GetValueOrDefault("TerminTarihi") is DateTime due) { recipeData["PlanlananBaslangicTarihi"] = due.Date; recipeData["PlanlananBitisTarihi"] = due; }
            return await Write(t, "UretimIsEmirleri", "IsEmriId", recipeData, ct);
        }
        var trees = await Rows(t, "SELECT * FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE AnaMalzemeId=@id AND Aktif=1 AND SirketKodu=@company ORDER BY ISNULL(Oncelik,0),Id", ct, ("@id", material), ("@company", context.Company));
        // Trees are ordered by Oncelik with null treated as 0, then by Id. The first row wins, and
        // having no tree fails with 409.
        var tree = trees.FirstOrDefault() ?? throw new CardRuleException("Ürünün aktif ürün ağacı bulunamadı.", 409);
        var treeId = (int)N(tree, "Id");
        // Single throws unless exactly one card exists for this material and company.
        var card = (await Rows(t, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", material), ("@company", context.Company))).Single();
        Card(card, false);
        // Quality control turns on if the caller asked for it or if the tree defines an
        // end-product quality set.
        var quality = options.Quality || N(tree, "SonUrunKaliteKontrolSetiId") > 0;
        // An explicit quality set id overrides the tree's own set.
        var qualityId = options.QualitySetId > 0 ? options.QualitySetId : (int)N(tree, "SonUrunKaliteKontrolSetiId");
        // The chosen quality set must belong to the current company. Otherwise access is denied.
        if (qualityId > 0) { var owned = await Rows(t, "SELECT Id FROM dbo.UretimKaliteKontrolKriterleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", qualityId), ("@company", context.Company)); if (owned.Count != 1) throw new ErpAccessDeniedException(); }
        var data = new Dictionary<string, object?> {
            ["Aciklama"] = input.Description, ["AnaMiktari"] = selection.Quantity * factor, ["BrmCarpani"] = factor, ["Miktar"] = selection.Quantity,
            ["Brm"] = S(line, "Brm"), ["BrmSira"] = (int)N(line, "BrmSira"), ["SirketKodu"] = context.Company, ["MalzemeId"] = material,
            ["Tarih"] = now, ["UrunAgaciId"] = treeId, ["Durumu"] = 0, ["AnaUrunAgacId"] = 0, ["Acil"] = options.Urgent,
            ["ZamanAtamasiTuru"] = options.Timing, ["ZamanAtamasiAciklama"] = options.Timing switch { 0 => "Acil Islemlerden Sonra ", 1 => "Normal Zaman", 2 => "Hemen", _ => "" },
            ["SeriliLotOlusacak"] = card.GetValueOrDefault("LotTakibi") is true || card.GetValueOrDefault("TeknikServisTakipli") is true || card.GetValueOrDefault("SeriNoZorunlu") is true || options.SerialLot,
            ["KaliteKontrolVar"] = quality, ["PlanlamaId"] = 0, ["EklemeZamani"] = now, ["EkleyenKullaniciAdi"] = user, ["EkleyenKullaniciId"] = context.UserId
        };
        if (qualityId > 0) data["KaliteKontrolDinamikId"] = qualityId;
        // The callback receives a child material id and rejects materials that have no card in
        // this company before checking the card.
        return await new ProductTreeWorkOrderWriter(connection, new ProductTreeWorkContext(context.Company, context.UserId, context.UserName, user, S(h, "BolumKodu")), timeout).Create(t, data, tree, async mid => {
            var child = (await Rows(t, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", mid), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            Card(child, false);
        }, true, ct);
    }
    /// <summary>
    /// For a dated lookup the cutoff is the start of the day after date, so all of that day is
    /// included. For example, 14:30 becomes midnight of the next day.
    /// </summary>
    private Task<decimal> Last(bool purchase, bool dated, SqlTransaction t, int material, DateTime date, CancellationToken ct) => ErpStockCost.Last(connection, t, context.Company, material, purchase, dated ? date.Date.AddDays(1) : null, timeout, ct);
    /// <summary>
    /// Commas become dots, so "1,5" parses as 1.5. Null, thousands separators or any text that
    /// fails to parse yields 0.
    /// </summary>
    internal static decimal Number(object? value) { var s = Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; return decimal.TryParse(s.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d) ? d : 0; }
    /// <summary>
    /// Zero is rendered as an empty string. Other values use invariant formatting.
    /// </summary>
    internal static string Set(decimal value) => value == 0 ? "" : value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A supplier counts as external when its company code differs from the current company.
    /// </summary>
    private bool ExternalSupplier(Dictionary<string, object?> b) => S(b, "SirketKodu") != context.Company;
    /// <summary>
    /// A missing or null header field gives null. Otherwise the field is converted to an int.
    /// </summary>
    private static int? RowPlan(string field, OrderGraph graph) => graph.Header.GetValueOrDefault(field) is null ? null : (int)N(graph.Header, field);
    /// <summary>
    /// Pairs the order's links, lines and status with a version string computed from its graph.
    /// </summary>
    private (string Version, List<Dictionary<string, object?>> Links, List<OrderMaintenanceLine> Lines, int? Status) Row(OrderSaveStore.MaintenanceOrder o) => (Version(o.Graph), o.Links, o.Lines, o.Status);
    private sealed record MaintenanceOrder(OrderGraph Graph,List<Dictionary<string,object?>> Links,List<OrderMaintenanceLine> Lines,int? Status);
}
