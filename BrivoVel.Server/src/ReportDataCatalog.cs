/*
 * Maps report module and type numbers to dataset, table and layout names, and builds report data
 * tables from rows. Column lists come from built-in column sets for three tables, and otherwise
 * from JSON schema files in the content root's Configuration folder. A caller can use Mode to get
 * a runtime mode, then call Table with a dataset name, a table name and rows. Table works out the
 * columns, adds a few fixed extras, and rejects any row key that no column covers. Each catalog
 * instance reads and parses a schema file once, on first need, and the verify methods hand off to
 * separate source-rule checkers.
 */
using System.Linq;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The primary-constructor environment is captured both by the verify methods and by the lazy
/// schema initializers below, so the content root is resolved only when a check or a schema is
/// first used.
/// </summary>
internal sealed class ReportDataCatalog(Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment) {
    internal void VerifyCustomerVoucherSources() => new CustomerVoucherSourceRules(environment).Verify();
    internal void VerifyCompanyCardSources() => new CompanyCreditCardSourceRules(environment).Verify();
    /// <summary>
    /// Unlike the two checks above, this checker is given the Configuration folder path rather than
    /// the environment. The schema file name and the other arguments are passed through as given.
    /// </summary>
    internal void VerifyMaterialSources() =>
        new MaterialRelatedSourceRules(Path.Combine(environment.ContentRootPath, "Configuration")).Verify(
            "material-reports.json", 16,
            "ERP malzeme baskı/fiyat kaynağı değişmiş veya doğrulanamıyor. Eşleme ve testler uyarlanmadan çıktı üretilemez.", false);
    /// <summary>
    /// Lazy&lt;T&gt; built from a factory uses its default thread-safe mode, so the file is read at
    /// most once even under concurrent Table calls. A missing or malformed file fails on first
    /// access, not at construction, and that exception is cached and rethrown on later accesses.
    /// </summary>
    private readonly Lazy<JsonDocument> productionSchema = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "production-report-schema.json"))));
    /// <summary>
    /// Unlike the other three schema files, this one must have a JSON array at its root, with one
    /// object per dataset carrying "name" and "tables". Table searches it by dataset name.
    /// </summary>
    private readonly Lazy<JsonDocument> schemas = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "report-data-schemas.json"))));
    private readonly Lazy<JsonDocument> booksSchema = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "books-report-schema.json"))));
    private readonly Lazy<JsonDocument> accountingSchema = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "accounting-report-schema.json"))));
    /// <summary>
    /// The first two values of each entry are the module and type numbers that Mode matches on.
    /// Entries may share everything else: modes 2,5 and 2,6 use the same dataset and table with
    /// different layouts, and 9,6 and 9,13 share code 5-2-1. Only the module/type pair must be
    /// unique.
    /// </summary>
    internal static readonly ReportRuntimeMode[] Modes = [
        new(19,7,"Kantar Tartım Fişi","19-2-5","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(9,11,"Ürün Ağacı İş Emri","5-2-12","NewDataSet","Table1","XtraReportTreeWorkOrderWeb"),
        new(9,12,"Ürün Ağacı İş Emri Operasyonları","5-2-12","NewDataSet","Table1","XtraReportTreeOperationsWeb"),
        new(11,2,"Tarih Aralıklı Mizan","13-3-3","DataSetMuhasebe","MuhasebeBorcAlacakToplamiMizan","XtraReportMuhasebeHesapBorcAlacakToplamlariMizan"),
        new(11,8,"Tarih Aralıklı Mizan 2","13-3-10","NewDataSet","MuhasebeBorcAlacakToplamiMizan","XtraReportBosSerbestRapor"),
        new(11,9,"Hızlı Tarih Aralıklı Mizan","13-3-13","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(99,104,"Muavin Raporu","13-3-14","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(3,203,"Fatura Raporu","2-3-17","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(9,6,"Üretim İş Emri","5-2-1","NewDataSet","Table1","XtraReportWorkOrderWeb"),
        new(9,13,"Üretim İş Emri Parçalı Yazdırma","5-2-1","NewDataSet","Table1","XtraReportWorkOrderWeb"),
        new(9,7,"Üretim","5-2-2","ProductionDocument","Table1","XtraReportProductionDocumentWeb"),
        new(9,1,"Üretim Reçetesi","5-1-1","DataSetUretim","UretimReceteDetayi","XtraReportUretimRecete1"),
        new(9,2,"Reçete Maliyet Listesi","5-1-1","ProductionRecipeList","Recipes","XtraReportProductionRecipeListWeb"),
        new(9,3,"Maliyet Reçetesi","5-1-2","DataSetUretim","UretimReceteDetayi","XtraReportUretimRecete1"),
        new(26,1,"Satış Sözleşmesi","14-5-4","NewDataSet","OdemePlani","XtraReportBosSerbestRapor"),
        new(29,101,"Teknik Servis Formu","11-2-1","ServiceMaintenance","Form","XtraReportServiceMaintenanceWeb"),
        new(29,102,"Elektrik Teknik Servis Formu","11-2-2","ServiceMaintenance","Form","XtraReportServiceMaintenanceWeb"),
        new(45,1,"Adisyon Fişi","10-2-13","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(45,2,"Ürün Mutfak Bar Fişi","10-2-13","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(30,1,"Besici Ve Kasap Raporu","14-2-5","MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor"),
        new(30,2,"Kesim Destek Raporu","14-2-6","MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor"),
        new(30,3,"Genel Kesim Dökümü","14-2-8","MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor"),
        new(39,5,"Sicil Bilgi Formu / Etiket","39-001","NewDataSet","SicilKartlari","XtraReportCooperative5Web"),
        new(39,1,"Sicil Ekstresi","39-002","NewDataSet","SicilHareket","XtraReportCooperative1Web"),
        new(39,2,"Sicil Listesi","39-006","NewDataSet","SicilBilgisi","XtraReportCooperative2Web"),
        new(39,3,"Sicil Borç Alacak Listesi","39-007","NewDataSet","SicilBorcalacak","XtraReportCooperative3Web"),
        new(39,4,"Sicil Tahsilat Makbuzu","39-002","NewDataSet","SicilKartHareketleri","XtraReportCooperative4Web"),
        new(24,7,"Finans Durum Raporu","4-3-11","FinansDurum","Baslik","XtraReportFinansDurumWeb"),
        new(27,1,"Palet Fişi","8-2-1","DataSetPalet","DataTablePaletHareket","XtraReportPaletFisi"),
        new(1,101,"Paket Listesi","19-2-9","WarehousePackages","PaketlemeDetaylari","XtraReportBosSerbestRapor"),
        new(1,102,"Paket Kalemi","19-2-9","WarehousePackageLine","PaketlemeDetaylari","XtraReportBosSerbestRapor"),
        new(4,3,"Cari Tahsilat Makbuzu","4-2-2","CariTahsilatMakbuzu","Table1","XtraReportBosSerbestRapor"),
        new(4,4,"Cari Tediye Makbuzu","4-2-2","CariTahsilatMakbuzu","Table1","XtraReportBosSerbestRapor"),
        new(10,1,"Demirbaş Zimmet Formu","12-2-3","DataSetDemirbasReportYeni","DataTableDemirbasZimmet","XtraReportDemirbasZimmetFormu"),
        new(10,2,"Demirbaş Zimmet İade Formu","12-2-3","DataSetDemirbasReportYeni","DataTableDemirbasZimmet","XtraReportDemirbasZimmetIadeFormu"),
        new(18,7,"Personel Kart Bilgisi","7-1-1","PersonelReport","Personel","XtraReportPersonnelCardWeb"),
        new(18,8,"İşe Giriş Formu","7-1-1","PersonelReport","Personel","XtraReportPersonnelEntryWeb"),
        new(18,9,"İşten Çıkış Formu","7-1-1","PersonelReport","Personel","XtraReportPersonnelExitWeb"),
        new(11,7,"Bilanço","13-3-6","NewDataSet","Bilanco","XtraReportPeriodBalanceWeb"),
        new(11,10,"Bilanço Raporu","13-1-3","NewDataSet","Bilanco","XtraReportMuhasebeBilancoWeb"),
        new(11,12,"Ön Muhasebe Bilanço Raporu","4-3-32","NewDataSet","OnMuhasebeBilanco","XtraReportOnMuhasebeBilanco"),
        new(7,3,"Banka Fişi","4-2-3","NewDataSet","BankaFisi","XtraReportBosSerbestRapor"),
        new(22,1,"Proforma Invoice","22-2-1","Ihracat","ProformaInvoice","XtraReportBosSerbestRapor"),
        new(22,2,"Commercial Invoice (Main Order Only)","22-2-1","Ihracat","CommercialInvoice","XtraReportBosSerbestRapor"),
        new(22,3,"Packing List","22-2-1","Ihracat","PackingDetails","XtraReportBosSerbestRapor"),
        new(22,4,"Commercial Invoice (All Packed)","22-2-1","Ihracat","CommercialInvoice","XtraReportBosSerbestRapor"),
        new(11,3,"Yevmiye Defteri","13-3-1","DataSetMuhasebe","MuhasebeYevmiyeDefteri","XtraReportMuhasebeYevmiyeDefteri"),
        new(11,4,"Büyük Defter","13-3-2","DataSetMuhasebe","MuhasebeKebirDefteri","XtraReportMuhasebeKebirDefteri"),
        new(7,1,"Banka Hesap Extresi","4-3-15","BankaExtre","Table1","XtraReportBankaExtreWeb"),
        new(19,1,"Lot Etiketi","19-1-1","LotReport","TabloLotYazdirma","XtraReportLotYazdir"),
        new(19,2,"Hammadde Lot Etiketi","19-1-2","LotReport","TabloLotYazdirma","XtraReportLotYazdir"),
        new(46,1,"Cari Risk Onay Formu","4-1-1","RiskOnayFormu","TabloKapanmayanlar","XtraReportRiskOnayFormu"),
        new(14,2,"Verilen Teklif","2-2-4","DataSetReport","DataTableTeklifDetay","XtraReportTeklif"),
        new(14,1,"Alınan Teklif","3-2-4","DataSetReport","DataTableTeklifDetay","XtraReportTeklif"),
        new(5,2,"Alınan Sipariş","2-2-3","DataSetReport","DataTableSiparisDetay","XtraReportSiparis"),
        new(5,1,"Verilen Sipariş","3-2-3","DataSetReport","DataTableSiparisDetay","XtraReportSiparis"),
        new(2,3,"Cari Hesap Mutabakat Raporu","4-3-6","DataSetFinans","CariHesapMutabakat","XtraReportCariHesapMutabakat"),
        new(2,4,"Cari Hesap Ba Bs Mutabakat Raporu","4-3-7","DataSetFinans","CariHesapBaBsMutabakat","XtraReportCariHesapBaBsMutabakat"),
        new(2,8,"Cari Hesap Extresi Belge Detaylı","4-3-31","CariRapor","CariDetayliExtre","XtraReportBosSerbestRapor"),
        new(2,12,"Cari Kart Etiket Yazdır","4-1-1","CariRapor","CariKartEtiket","XtraReportBosSerbestRapor"),
        new(2,1,"Cari Hesap Extresi","4-3-31","DataSetReport","DataTableCariHesapExtreDetay","XtraReportCariExtre"),
        new(2,10,"Cari Hareket Fişi","4-2-1","CariHareketFisi","CariHareketKalemleri","XtraReportBosSerbestRapor"),
        new(3,1,"Satış Faturası","2-2-1","DataSetReport","DataTableFaturaDetay","XtraReportFatura"),
        new(3,3,"Satış İrsaliyesi","2-2-2","DataSetReport","DataTableIrsaliyeDetay","XtraReportIrsaliye"),
        new(3,4,"Alım İrsaliyesi","3-2-2","DataSetReport","DataTableIrsaliyeDetay","XtraReportIrsaliye"),
        new(3,2,"Alım Faturası","3-2-1","DataSetReport","DataTableFaturaDetay","XtraReportFatura"),
        new(8,1,"Kredi Kartı Toplam Ekstre","4-1-12","KrediKartiToplamExtre","KrediKartiToplamExtre","XtraReportBosSerbestRapor"),
        new(11,1,"Muhasebe Fişi","13-2-1","DataSetMuhasebe","MuhasebeFisi","XtraReportMuhasebeFisi"),
        new(2,5,"Ayrıntılı Kapanmamış Borçlu Hesaplar Raporu (Tahsilat Raporu)","4-3-8","DataSetFinans","CariHesapAyrintiliTahsilEdilecekler","XtraReportAyrintiliTahsiledilecekler"),
        new(2,11,"Detaylı Cari Hesap Ödeme Raporu","4-3-24","NewDataSet","CariOdemeRaporu","XtraReportBosSerbestRapor"),
        new(2,6,"Ayrıntılı Kapanmamış Alacaklı Hesaplar Raporu (Ödeme Raporu)","4-3-9","DataSetFinans","CariHesapAyrintiliTahsilEdilecekler","XtraReportAyrintiliOdeneceklercekler"),
        new(1,1,"Malzeme Kart Etiket Yazdır","1-1-1","DataSetMalzemeVeStok","MalzemeKart","XtraReportMalzemeEtiket"),
        new(1,100,"Malzeme Listesi","1-1-1","DataSetMalzemeVeStok","MalzemeKart","XtraReportMalzemeListesi"),
        new(1,2,"Malzeme Stok Durum Raporu","1-3-2","DataSetMalzemeVeStok","DataTableStokDurumuRapor","XtraReportStokDurumRaporu"),
        new(1,3,"Kategorilere Göre Stok Raporu","1-3-3","DataSetMalzemeVeStok","DataTableStokDurumuRaporKategori","XtraReportStokDurumRaporuKategori"),
        new(4,1,"Kasa Ekstresi","4-3-3","DataSetFinans","KasaDurumRaporu","XtraReportKasaDurumu"),
        new(4,2,"Kasa İşlem Fişi","4-2-2","DataSetFinans","KasaIslemFisi","XtraReportKasaIslemFisi"),
        new(4,5,"Kasa Bakiye Raporu","4-3-38","DataSetFinans","KasaDurumRaporu","XtraReportKasaBakiye")];
    /// <summary>
    /// Does a linear scan of Modes. SingleOrDefault turns a missing pair into null, which becomes a
    /// CardRuleException carrying 409, so no fallback mode is ever chosen. If two entries share a
    /// pair, SingleOrDefault throws InvalidOperationException instead. Example: Mode(9,7) returns
    /// the ProductionDocument entry, Mode(19,7) returns a different entry, and Mode(9,99) throws.
    /// </summary>
    internal static ReportRuntimeMode Mode(int module,int type)=>Modes.SingleOrDefault(m=>m.Module==module&&m.Type==type)
        ??throw new CardRuleException("Bu rapor modunun ERP veri sağlayıcısı henüz aktarılmadı; kısmi veya tahmini rapor üretilmedi.",409,null);
    /// <summary>
    /// Returns a table whose columns are a fixed or schema-derived list and whose rows are the
    /// given dictionaries. Keys in those dictionaries must be column names, matched by exact case.
    /// </summary>
    internal ReportDataTable Table(string dataset,string name,IReadOnlyList<Dictionary<string,object?>> rows){
        // These three special cases return before the key check further down, so rows for these
        // tables are not compared against their columns.
        if(dataset=="ProductionDocument"&&name=="Table1")return new(name,ProductionDocumentPrintSchema.Columns,rows);
        if(name=="CariOdemeRaporu"&&dataset=="NewDataSet")return new(name,CustomerDetailedPaymentRules.Columns,rows);
        // Requires the table name to equal the dataset name. Only the
        // KrediKartiToplamExtre/KrediKartiToplamExtre pair, as in mode 8,1, takes this branch.
        if(dataset=="KrediKartiToplamExtre"&&name==dataset)return new(name,CompanyCreditCardReadStore.StatementColumns,rows);
        // Chooses the schema root. DataSetUretim uses the production schema. DataSetMuhasebe uses
        // the books schema for its two ledger tables and the accounting schema for the rest, so
        // ("DataSetMuhasebe","MuhasebeFisi") reads the accounting file. Any other dataset is
        // looked up in the array file, where Single throws if the name is absent or repeated.
        var root=dataset=="DataSetUretim"?productionSchema.Value.RootElement:dataset=="DataSetMuhasebe"?(name=="MuhasebeYevmiyeDefteri"||name=="MuhasebeKebirDefteri"?booksSchema.Value.RootElement:accountingSchema.Value.RootElement):schemas.Value.RootElement.EnumerateArray().Single(d=>d.GetProperty("name").GetString()==dataset);
        // Single makes an unknown or repeated table name throw InvalidOperationException rather
        // than yielding an empty column list.
        var table=root.GetProperty("tables").EnumerateArray().Single(t=>t.GetProperty("name").GetString()==name);
        // Each schema column must have string "name" and "type" properties. GetProperty throws
        // KeyNotFoundException if either is missing, and the null-forgiving operator hides a JSON
        // null.
        var columns=table.GetProperty("columns").EnumerateArray().Select(c=>new ReportDataColumn(c.GetProperty("name").GetString()!,c.GetProperty("type").GetString()!)).ToArray();
        // Adds two group columns after the schema's columns for this header table, whatever the
        // schema lists.
        if(dataset=="DataSetReport"&&name=="DataTableCariHesapExtresiBaslik")columns=[..columns,new("CariGrupKodu","string"),new("CariGrupAdi","string")];
        // Adds the columns only when MalzemeOzellikleri is absent, and then adds MalzemeId1 with
        // it. A schema that already has MalzemeOzellikleri keeps its own column list.
        if(dataset=="DataSetReport"&&name=="DataTableTeklifDetay"&&!columns.Any(c=>c.Name=="MalzemeOzellikleri"))columns=[..columns,new("MalzemeOzellikleri","string"),new("MalzemeId1","int")];
        // An ordinal set means "carikodu" does not match "CariKodu", so row keys must use the
        // schema's exact casing.
        var known=columns.Select(c=>c.Name).ToHashSet(StringComparer.Ordinal);
        // Rows may leave columns out, and an empty row list passes. The first extra key throws
        // with the table and key, for example "...DataTableFaturaDetay.Foo" for a key Foo, so no
        // partly mapped table is built.
        foreach(var row in rows)foreach(var key in row.Keys.Where(k=>!known.Contains(k)))throw new InvalidOperationException("ERP rapor alan eşlemesi eksik: "+name+"."+key);
        return new(name,columns,rows);
    }
}
