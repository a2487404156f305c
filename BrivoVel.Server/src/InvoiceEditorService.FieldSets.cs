/*
 * Declares the field-name sets and small static helpers that the other parts of the invoice editor
 * service share, along with a few instance helpers that read service state. The name sets are
 * built once when the type is first used, and later sets are composed from earlier ones. So
 * SafeHeader extends HeaderFields, SafeLine extends LineFields, and SafeLinkedDispatch includes
 * PreservedAnnotationFields. The remaining helpers quote SQL identifiers, read decimals from JSON
 * rows, fingerprint row dictionaries, enforce record access and build option objects for the
 * client.
 */
using System.Data;
using System.Text.Json;
using System.Globalization;
using System.Linq;
using BrivoVel.Application;
using BrivoVel.Contracts;
using CardRuleException = BrivoVel.Application.CardRuleException;
using InvoiceElectronicRules = BrivoVel.Application.InvoiceElectronicRules;
namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Compared with the default case-sensitive string comparer, so a field must match exactly,
    /// including case. SafeLinkedDispatch also folds these names into its own case-insensitive set.
    /// </summary>
    static readonly HashSet<string> PreservedAnnotationFields=new("DenetimNotu,YazdirlimaSayisi,YazdirmaZamani,SonYazdiranKullanici,YazdirmaAlani,MailGonderildi,MailGonderildiYonetim,MailGonderimTarihi,MailGonderimTarihiYonetim,TedarikciDegerlendirmeKriter1,TedarikciDegerlendirmeKriter2,TedarikciDegerlendirmeKriter3,TedarikciDegerlendirmeKriter4,TedarikciDegerlendirmeKriter5,TedarikciDegerlendirmeNotu,MusteriDegerlendirmeKriter1,MusteriDegerlendirmeKriter2,MusteriDegerlendirmeKriter3,MusteriDegerlendirmeKriter4,MusteriDegerlendirmeKriter5,MusteriDegerlendirmeNotu".Split(','));
    /// <summary>
    /// Base header set; SafeHeader below is built on top of it, so a name added here becomes part
    /// of both sets.
    /// </summary>
    static readonly HashSet<string> HeaderFields=new("GizliBelge,OdemePlanlandi,OdemePlanlananTarih,OdemeGun,CariSubeId,TasiyiciFirmaId,TasiciPersonelId,TasiyiciPlaka,YabanciPlaka,No,Tarih,Vade,CariId,BolumKodu,AmbarId,PlasiyerId,Aciklama,GizliAciklama,BelgeNo,Ozelkod,YetkiKodu,GenelIsk1".Split(','));
    /// <summary>
    /// Base line set that SafeLine extends. Like the header sets it uses case-sensitive matching.
    /// </summary>
    static readonly HashSet<string> LineFields=new("EkVergiKodu,EkVergiOrani,EkVergiTutari,EkVergiKdvOrani,Stopajli,TeknikServisMalzemeId,MalzemeSeriGuid,VaryantMalzemeTabloId,VaryantMalzemeBarkodu,WebSerialIds,WebSerialFingerprint,LotId,LotHareketId,LotYeniOlustu,SktTarihi,TedarikciLotNo,OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate,MasrafMerkeziId,ProjeId,IsTanimId,ButceId,TevkifatKodu,TevfikatPay,TevfikatPayda,TevfikatTutar,DetayAciklama,Aciklama2,Aciklama3,Aciklama4,Aciklama5,OzelMusteriKodu,GtipKodu,KapCinsi,MalzemeId,Brm,BrmSira,BrmCarpani,AnaMiktari,Miktar,BrmFiyati,KdvOran,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,Aciklama,Brut,IskTutari,Net,Kdv,GenelTutar".Split(','));
    /// <summary>
    /// Concatenates HeaderFields with several extra groups. Names listed twice, such as
    /// TasiyiciFirmaId, TasiyiciPlaka and OdemeGun, which are both in HeaderFields and in the last
    /// group, collapse to one entry in the HashSet, so repeats do no harm.
    /// </summary>
    static readonly HashSet<string> SafeHeader=new(HeaderFields.Concat(new[]{"EkVergiTutari","StopajTutari"}).Concat(new[]{"MuhasebeHesapId","Odendi","OdenmeZamani","OdendiYapan","IptalNedeni","IptalTarihi","IptalEden","DisTicaret","IhracatId","IthalatId"}).Concat(new[]{"SozlesmeId","SozlesmeDetayId","WebSalesContractFingerprint"}).Concat(new[]{"WebLotFingerprint","WebConsignmentFingerprint"}).Concat("Pesin,PesinKasaId,KasaHareketId,PesinKart,PesinFirmaKKartId,PesinKartHarcamaId,PesinVisaPos,PesinPosId,PesinPosFisId".Split(','))
        .Concat("PerakendeCariAdi,PerakendeSahisAdi,PerakendeSahisSoyadi,PerakendeCariVknoTck,PerakendeCariAdres,PerakendeCariIl,PerakendeCariIlce,PerakendeCariVergiDairesi,SoforAdi,TasiyiciFirmaId,TasiciPersonelId,TasiyiciPlaka,TasiyiciAdi,TasiyiciVkno,YabanciPlaka,Efatura,Earsivfatura,EFaturaTipi,EfaturaTipiText,EfaturaSenaryo,EfaturaSenaryoText,EarsivInternetSatis,EfaturaOdemeKodu,EfaturaOdemeYazi,IadeFaturaNo,IadeFaturaTarihi,OzelMatrahMuafiyetKodu,IhracKayitMuafiyetKodu,KdvMuafiyetVar,KdvMuafiyetKodu,TevfikatTutar,IlkProjeId,DinamikNumaraSablonuId,BelgeId,Turu,SirketKodu,Durumu,Brut,Isk,Net,Kdv,GenelToplam,DovizKuru,DovizTuru,DovizGenelToplam,GenelIskTutar1,EklemeZamani,EkleyenKullaniciId,EkleyenKullaniciAdiSoyadi,DuzeltmeZamani,DuzeltenKullaniciId,DuzeltenKullaniciAdiSoyadi,IrsaliyeYerineGecer,SerbestIrsaliyeNo,SerbestIrsaliyeTarihi,SerbestSiparisNo,SerbestSiparisTarihi,KalemSayisi,OdemeGun,MiktarNetKg,MiktarBrutKg,MiktarHacimDs".Split(',')));
    /// <summary>
    /// Same construction as SafeHeader: LineFields plus extra groups. Repeats such as BrmCarpani,
    /// BrmSira and AnaMiktari collapse to one entry.
    /// </summary>
    static readonly HashSet<string> SafeLine=new(LineFields.Concat(new[]{"GizliBelge"})
        .Concat(new[]{"KarmaKoliKalemi","KarmaKoliId"})
        .Concat(new[]{"GvStopajKodu","GvStopajOrani","GvStopajTutari"})
        .Concat(new[]{"TeklifId","SiparisId"})
        .Concat("OdemeId,IrsaliyeId,KdvMuafiyetKodu,ID,BelgeId,SirketKodu,BolumKodu,Turu,Tarih,No,GirisCikisKodu,BrmCarpani,BrmSira,AnaMiktari,AmbarKodu,PlasiyerId,KayitTarihi,DovizKuru,DovizTuru,DovizGenelTutar,DovizBirimFiyat,CariHesapId,CariHesapSubeId,GenelIsk1,GenelIskTutar1,Isk1Tutar,Isk2Tutar,Isk3Tutar,Isk4Tutar,Isk5Tutar,Isk6Tutar,EklemeZamani,EkleyenKullaniciId,EkleyenKullaniciAdiSoyadi,DuzeltmeZamani,DuzeltenKullaniciId,DuzeltenKullaniciAdiSoyadi,SiraNo,EmanetStoktanDusulsun,MuhasebeHesapId,MuhasebeHesapKdvId,MiktarNetKg,MiktarBrutKg,MiktarHacimDs".Split(',')));
    /// <summary>
    /// Unlike the header and line sets, this one uses OrdinalIgnoreCase, so "belgeid" and "BelgeId"
    /// both match.
    /// </summary>
    static readonly HashSet<string> InvoicePlanFields=new("ID,BelgeId,CariId,DovizTuru,DovizTutari,IslemTarihi,SirketKodu,Tutar,Vade,OdemeId,ModulNo,CariHareketId,KarsiIslemId,KarsiIslemCariHareketId".Split(','),StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds eight field names as an ordered array, so callers can walk them in this fixed order.
    /// </summary>
    static readonly string[] DispatchGroupingFields=["CariId","Turu","BolumKodu","AmbarId","CariSubeId","DovizTuru","DovizKuru","GenelIsk1"];
    /// <summary>
    /// Case-sensitive set built from a single comma list, with no other set composed into it.
    /// </summary>
    static readonly HashSet<string> DisplayLineFields=new("Aciklama,Aciklama2,Aciklama3,Aciklama4,Aciklama5,AmbarKodu,AnaBrmFiyati,Barkod,BedenId,BorsaTescilUcretOrani,BorsaTescilUcretTutari,Brm,BrmCarpani,BrmFiyati,BrmSira,Brut,ButceId,DepoAdresUrunYeriId,DetayAciklama,DovizBirimFiyat,DovizGenelTutar,DovizKuru,DovizTuru,DovizTuruYazi,DovizliNavlunTutari,DovizliSigortaTutari,EkVergiKodu,EkVergiOrani,EkVergiTutari,FiyatKdvDahileDondu,GenelIsk1,GenelIskTutar1,GenelTutar,GtipKodu,GvStopajKodu,GvStopajOrani,GvStopajTutari,ID,IrsaliyeId,IsTanimId,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,KapCinsi,KarmaKoliId,KarmaKoliKalemi,Kdv,KdvMuafiyetKodu,KdvOran,Kodu,KunyeNumarasi,LotHareketId,LotId,LotYeniOlustu,MalzemeId,MalzemeSeriGuid,MasrafMerkeziId,MeraFonuOrani,MeraFonuTutari,Miktar,MuhasebeHesapId,MusteridenSonAlisFiyati,MusteridenSonAlisFiyatiBrut,MusteriyeSonSatisFiyati,MusteriyeSonSatisFiyatiBrut,MusteriyeSonSatisFiyatiGecenYil,MusteriyeSonSatisFiyatiGecenYilBrut,Net,OdemeId,OlcuCuttToler,OlcuIInnDim,OlcuL,OlcuOuthDim,OlcuPiech,OlcuRoll,OlcuScrapRate,OlcuTh,OlcuW,ProjeId,RenkId,SgkPrimKesintisiOrani,SgkPrimKesintisiTutari,SiparisId,SiparisNo,SiparisTarihi,SktTarihi,SonAlisFiyati,SonAlisFiyatiBrut,SonSatisFiyati,SonSatisFiyatiBrut,SonStok,StokOnceki,Stopajli,TedarikciLotNo,TeklifId,TeknikServisMalzemeId,TevfikatPay,TevfikatPayda,TevfikatTutar,TevkifatKodu,ToplamBirimMiktar,VaryantMalzemeBarkodu,VaryantMalzemeTabloId,YuklemeZamani,YuklenenAnaMiktar,YukleyenKullaniciAdiSoyadi".Split(','));
    /// <summary>
    /// Each entry pairs a key with a table name and a flag. OnlyActive is true only for
    /// ProjeKodlari and IsTanimlari.
    /// </summary>
    static readonly(string Key,string Table,bool OnlyActive)[] ExtraTables=[("ProjectId","ProjeKodlari",true),("JobId","IsTanimlari",true),("BudgetId","ButceTanimlari",false),("CostCenterId","MasrafMerkezleri",false)];
    /// <summary>
    /// Case-insensitive set. Its own list is concatenated with PreservedAnnotationFields, so every
    /// preserved annotation name also matches here.
    /// </summary>
    static readonly HashSet<string> SafeLinkedDispatch=new("GibeGonderildi,GizliBelge,GizliAciklama,YetkiKodu,WebDispatchLinesFingerprint,WebLotFingerprint,Maliyet,KarZarar,NakliyeBedelsiz,NakliyeMiktari,NakliyeBrmFiyati,NakliyeTutari,EkleyenKullaniciAdiSoyadi,DuzeltenKullaniciAdiSoyadi,WebOtherDispatchDetails,Id,Turu,SirketKodu,BolumKodu,Durumu,Tarih,No,Ozelkod,BelgeNo,Tutar,Aciklama,AmbarId,MiktarNetKg,MiktarBrutKg,MiktarHacimDs,PlasiyerId,CariId,Brut,GenelToplam,Isk,Kdv,Net,FaturaId,CariSubeId,DovizKuru,DovizTuru,DovizGenelToplam,GenelIsk1,GenelIskTutar1,TevfikatTutar,EkleyenKullaniciId,EklemeZamani,DuzeltenKullaniciId,DuzeltmeZamani,YazdirlimaSayisi,YazdirmaZamani,EirsaliyeTipiText,EirsaliyeTipi,EirsaliyeSenaryo,EirsaliyeSenaryoText,Eirsaliye,TasiyiciPlaka,TasiyiciVkno,TasiyiciAdi,DorsePlaka,SoforAdi,TasiyiciFirmaId,TasiciPersonelId,DinamikNumaraSablonuId,Vade,FaturadanOlusanIrsaiye,SevkTarihi,SonYazdiranKullanici,YazdirmaAlani,YabanciPlaka".Split(',').Concat(PreservedAnnotationFields),StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept as a plain array rather than a set, so order is preserved and membership checks are
    /// linear.
    /// </summary>
    static readonly string[] OtherFields="IrsaliyeYerineGecer,TuccarPlasiyerFaturasi,TuccarPlasiyerFaturasiCariEtkisiz,TuccarPlasiyerFaturasiStokEtkisiz,Pesin,PesinKasaId,PesinKart,PesinFirmaKKartId,PesinVisaPos,PesinPosId,MasrafYansitmaTarihi,DisTicaret,IhracKayitli,IthalatId,IhracatId,Emanet,EmanetStokEtkisi,AntrepoTransferi,AntrepoTransferTakipId,LeasingliSatis,LeasingAlanCariId,BayiClientId,SerbestIrsaliyeNo,SerbestIrsaliyeTarihi,SerbestSiparisNo,SerbestSiparisTarihi".Split(',');
    /// <summary>
    /// Plain array of 28 amount and quantity field names, with their order preserved.
    /// </summary>
    static readonly string[] PartialProportionalFields="Brut,IskTutari,Net,Masraf,Kdv,EkKdv,GenelTutar,MiktarNetKg,MiktarBrutKg,MiktarHacimDs,DovizGenelTutar,GenelIskTutar1,GenelIskTutar2,GenelIskTutar3,TevfikatTutar,Isk1Tutar,Isk2Tutar,Isk3Tutar,Isk4Tutar,Isk5Tutar,Isk6Tutar,Isk7Tutar,Isk8Tutar,EkVergiTutari,DovizliNavlunTutari,DovizliSigortaTutari,NavlunTutari,SigortaTutari".Split(',');
    static readonly HashSet<string> RetailHeaderFields=new("OdemeTipId,PerakendeDurumu,MasrafYansitmaTarihi,EmanetStokEtkisi,Maliyet,KarZarar,KomisyonKdvOrani,OdemeTipi,OdemeTipiYazi,EAdisyon,AdisyonId".Split(','));
    /// <summary>
    /// Wraps the value in square brackets and doubles each closing bracket, so "a]b" becomes
    /// "[a]]b]" and cannot end the identifier early.
    /// </summary>
    internal static string QuoteIdentifier(string value)=>"["+value.Replace("]","]]")+"]";
    /// <summary>
    /// Always throws. The Turkish message tells the user to revert the linked consignment dispatch
    /// from the dispatch screen before changing the stock link, and says description and
    /// independent fields may still be edited. Status 409 is passed with it.
    /// </summary>
    internal static void ThrowLinkedConsignmentConflict()=>throw new CardRuleException("Stok ilişkisini değiştirmeden önce bağlı emanet sevkiyatını irsaliye ekranından geri alın. Açıklama ve bağımsız alanlar değiştirilebilir.",409);
    /// <summary>
    /// Returns 0 when the property is missing or its text does not parse. Parsing uses the
    /// invariant culture with NumberStyles.Number, so "1,234.5" gives 1234.5, but exponent forms
    /// such as "1e3" fall back to 0.
    /// </summary>
    internal static decimal JsonDecimal(JsonElement row,string name)=>row.TryGetProperty(name,out var v)&&decimal.TryParse(v.ToString(),NumberStyles.Number,CultureInfo.InvariantCulture,out var d)?d:0m;
    /// <summary>
    /// Drops CariHareketId and sorts the remaining keys ordinally before serializing. Two rows that
    /// differ only in insertion order or in CariHareketId therefore give the same string.
    /// </summary>
    internal static string RowFingerprint(Dictionary<string,object?> row)=>JsonSerializer.Serialize(row.Where(p=>p.Key!="CariHareketId").OrderBy(p=>p.Key,StringComparer.Ordinal));
    sealed record ElectronicCheckDecision(int Id,Dictionary<string,object?> Customer,bool? Electronic,string Alias,bool ChangeInvoice);
    /// <summary>
    /// Throws ErpAccessDeniedException when the row is outside the access scope. When customer is
    /// true and access is not unrestricted, it also throws if the row's Turu, cast to short, is in
    /// HiddenTypes. A row that passes these checks can still fail the Aktif check.
    /// </summary>
    static void EnsureRecordAccess(Dictionary<string,object?> row,CustomerAccess access,bool customer=false)
    {
        if(!RecordInScope(access,row)||(customer&&!access.Unrestricted&& access.HiddenTypes.Contains((short)N(row,"Turu"))))throw new ErpAccessDeniedException();
        // The is-false pattern matches only a boxed boolean false. A missing or null Aktif, or any
        // non-bool value, lets the row through.
        var active=row.GetValueOrDefault("Aktif");if(active is false)throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Same bracket quoting as QuoteIdentifier; Q and Identifier below simply forward to it.
    /// </summary>
    internal static string QuoteName(string value) => "[" + value.Replace("]", "]]") + "]";
    private static string Q(string value) => QuoteName(value);
    private static string Identifier(string value) => QuoteName(value);
    /// <summary>
    /// Builds an anonymous options object. Scenario and type ids are their positions in the
    /// InvoiceElectronicRules lists. For scenarios, invoice is true only for ids 0 and 1, while
    /// every type gets invoice true. Payments become value/text pairs taken from each entry's key
    /// and value.
    /// </summary>
    internal static object ElectronicOptions(IEnumerable<object?> exemptions, IEnumerable<object?> specialBases, IEnumerable<object?> exportRegistered) => new
    {
        specialBases = specialBases,
        exportRegistered = exportRegistered,
        scenarios = InvoiceElectronicRules.Scenarios.Select((name, id) => new { id, name, invoice = id <= 1 }),
        types = InvoiceElectronicRules.Types.Select((name, id) => new { id, name, invoice = true }),
        payments = InvoiceElectronicRules.Payments.Select(p => new { value = p.Key, text = p.Value }),
        exemptions = exemptions
    };
    /// <summary>
    /// Maps a row's Kodu and Adi columns to a value/text pair through S.
    /// </summary>
    internal static object CodeOption(Dictionary<string, object?> r) => new { value = S(r, "Kodu"), text = S(r, "Adi") };
    /// <summary>
    /// Returns 0 when same is false. Otherwise it finds the one settlement row whose Table equals
    /// table; SingleOrDefault throws if there are several. It then reads HarcamaId for
    /// KrediKartHarcama and ID for any other table. If no row matches, N reads from an empty
    /// dictionary.
    /// </summary>
    private int ExistingId(InvoiceSettlementState old, bool same, string table) => same ? (int)N(old.Rows.SingleOrDefault(r => r.Table == table)?.Data ?? new(), table == "KrediKartHarcama" ? "HarcamaId" : "ID") : 0;
    /// <summary>
    /// Seeds a new row with the company number from menu and the department, customer, date and
    /// document visibility from the input. Only these five keys are set.
    /// </summary>
    private Dictionary<string, object?> NewRow(InvoiceEditInput input, object? documentVisibility) => new() { ["SirketKodu"] = menu.SirketNo, ["BolumKodu"] = input.Department, ["CariId"] = input.CustomerId, ["Tarih"] = input.Date, ["GizliBelge"] = documentVisibility };
    /// <summary>
    /// A missing key gives null, and that null is passed to RecordAuditHtml.Value.
    /// </summary>
    internal static string AuditValue(Dictionary<string,object?> row,string key)=>RecordAuditHtml.Value(row.GetValueOrDefault(key));
}
