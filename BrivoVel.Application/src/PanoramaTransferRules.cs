/*
 * Maps one source record into the flat dictionaries a transfer target expects, as a list of rows
 * wrapped in a PanoramaMappedDocument. Build is the entry point. It reads the transfer mode from
 * the query, the service version and default codes from the parameter row p, and the data from the
 * record row r. For each line it resolves the shared values (reference, bank code, salesman, depot
 * and numeric codes) into a PanoramaPayload, then hands that payload to one Aktar builder chosen
 * by mode and version. The builders only read the payload and return a new dictionary, while
 * SalesCode and DepotCode apply optional mapping overrides to codes.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>
/// Holds no state, so every result depends only on the arguments passed in.
/// </summary>
public static class PanoramaTransferRules
{
    /// <summary>
    /// A mapping that is not blank wins over the code and is trimmed. A null, empty or whitespace
    /// mapping returns the code untouched, even when the code itself is null or empty. Example:
    /// code "S1" with mapping " M7 " gives "M7"; with mapping " " it gives "S1".
    /// </summary>
    public static string SalesCode(string code, string mapping) =>
        string.IsNullOrWhiteSpace(mapping) ? code : mapping.Trim();

    /// <summary>
    /// Unlike SalesCode, the mapping applies only when a code already exists, so both values must
    /// be non-blank. Example: code "D1" with mapping " W2 " gives "W2"; code "" with mapping "W2"
    /// gives "", so a mapping alone never supplies a depot. The code is returned untrimmed.
    /// </summary>
    public static string DepotCode(string code, string mapping) =>
        !string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(mapping)
            ? mapping.Trim()
            : code;

    /// <summary>
    /// Turns record r into the rows of one target document, using q for the mode and type settings
    /// and p for parameter values. Modes 12 and 13 emit one row per entry of r's Lines list, in
    /// list order. Modes 11 and 17 emit exactly one row. Any other mode throws ArgumentException.
    /// Rows are numbered from 1, and an exception from any step leaves no partial result.
    /// </summary>
    public static PanoramaMappedDocument Build(PanoramaQuery q, PanoramaRow p, PanoramaRow r)
    {
        // The service version picks the builder variant. The explicit int cast drops any fraction,
        // so a stored 1.9 selects version 1.
        var version = (int)p.Number("ServisVersiyonu");
        // Modes 12 and 13 build invoice rows per line. Every other mode takes the single-row path,
        // including modes the switch later rejects.
        var lineBased = q.Mode is 12 or 13;
        // The type label depends only on the line-based flag, so modes 11 and 17 share the second
        // label.
        var type = lineBased ? "FaturaGeneric" : "TahsilatGeneric";
        // A line-based record must hold a List<PanoramaRow> under Lines, or the cast throws
        // InvalidCastException; a null value passes the cast and then fails in foreach. Other
        // modes get a one-element list holding an empty placeholder row, so the loop body runs
        // once. The mode 11 and mode 17 builders read only payload.Row, so that placeholder is
        // never queried.
        var lines = lineBased ? (List<PanoramaRow>)r["Lines"] : [new PanoramaRow(null)];
        // One reference is shared by every row. It joins the parameter's Adi, the "_CH_" marker
        // for mode 17 only, and the record Id formatted with the invariant culture, so the text
        // does not change with the thread culture. Example: Adi "ABC" with Id 42 gives "ABC_CH_42"
        // in mode 17 and "ABC42" in mode 11.
        var reference = p.Text("Adi") + (q.Mode == 17 ? "_CH_" : "") +
                        r.Number("Id").ToString(CultureInfo.InvariantCulture);
        // Holds one dictionary per emitted row, in loop order.
        var rows = new List<Dictionary<string, object>>();
        // The line position is passed below with a post-increment, so the first line gets 1 and
        // the second gets 2. The invoice builders write it to both HediyeUrunSira and Kalemsira.
        var ordinal = 1;
        // When a line-based record has an empty Lines list, the loop never runs. The result then
        // has no rows, and neither the quantity check nor the version switch is reached, so an
        // unsupported version also returns without error.
        foreach (var line in lines)
        {
            // The invoice builders divide prices by the line quantity, so a zero AnaMiktari is
            // rejected with a 409 CardRuleException before any builder runs. Mode 12, and mode 13
            // at version 1, have no fallback and reject every zero AnaMiktari. Other mode 13
            // versions fall back to Miktar, so they reject a line only when Miktar is also zero.
            // Example: mode 13, version 0, AnaMiktari 0 and Miktar 3 passes, but the same line at
            // version 1 throws.
            if (lineBased && line.Number("AnaMiktari") == 0 &&
                (q.Mode != 13 || version == 1 || line.Number("Miktar") == 0))
                throw new CardRuleException("Fatura miktarı sıfır; birim fiyat hesaplanamaz.", 409, null);

            // True when Turu is 3 or 4. It is also true when Turu is anything other than 1 or 2
            // and Alacak is above zero while Borc is exactly zero. Example: Turu 7, Alacak 100 and
            // Borc 0 give true; Turu 1 with the same amounts gives false. The value depends only
            // on r, so it is the same on every pass, and only mode 11 reads it.
            var collection = r.Number("Turu") is 3 or 4 ||
                             (r.Number("Turu") is not (1 or 2) && r.Number("Alacak") > 0 && r.Number("Borc") == 0);
            // The bank code comes from the parameters and reaches the builders as BankaTextKod.
            var bankCode = p.Text("BankaKodu");
            // Mode 11 at any nonzero version substitutes a fixed code only when the parameter
            // value is exactly the empty string. A whitespace-only value is kept as it is, and
            // version 0 never gets the default.
            if (q.Mode == 11 && version != 0 && bankCode == "") bankCode = "0010";
            // The record's own salesman code and its mapping are read as a pair.
            var salesman = r.Text("PlasiyerKodu");
            var mapping = r.Text("PlasiyerKoduEsleme");
            // When the record's code is exactly empty, both the code and the mapping switch to the
            // CariPlasiyerKodu pair together, so a mapping is never applied to a code from the
            // other source. A whitespace-only code does not trigger this fallback.
            if (salesman == "")
            {
                salesman = r.Text("CariPlasiyerKodu");
                mapping = r.Text("CariPlasiyerKoduEsleme");
            }

            // Blank codes skip mapping and pass through unchanged, so an empty salesman never
            // picks up a mapped value. Otherwise the code is trimmed first and a non-blank mapping
            // replaces it. Example: "  S1 " with mapping "" becomes "S1"; "" with mapping "M"
            // stays "".
            if (!string.IsNullOrWhiteSpace(salesman))
                salesman = SalesCode(salesman.Trim(), mapping);

            // The depot comes from the parameter DepoKodu. The record's integration code replaces
            // it only when both values are non-blank.
            var depot = DepotCode(p.Text("DepoKodu"), r.Text("PanoramaDepotIntegrationCode"));

            // Bundles everything a builder reads. The fourth argument is DistKodu truncated to
            // int. In mode 11 the ninth argument is 14 when collection holds and 13 otherwise, and
            // the tenth is 1 or 2 on the same test. Other modes take q.CollectionType for the
            // ninth and, for the tenth, 1 when Borc is above zero, else 2. The return arguments
            // are 4 with "BozukIade" when q.ReturnType is 0, and 2 with "SaglamIade" for any other
            // value.
            var context = new PanoramaPayload(r, lines, line, (int)p.Number("DistKodu"), depot,
                bankCode, reference, salesman,
                q.Mode == 11 ? collection ? 14 : 13 : q.CollectionType,
                q.Mode == 11 ? collection ? 1 : 2 : r.Number("Borc") > 0 ? 1 : 2,
                q.OperationType, q.ReturnType == 0 ? 4 : 2,
                q.ReturnType == 0 ? "BozukIade" : "SaglamIade", ordinal++);
            // Dispatches on mode, then on version. Modes 11 and 17 treat version 0 as the first
            // layout and any other value, negative or large, as V2. Modes 12 and 13 accept only 0,
            // 1 and 2, where 2 selects the VK builders, and throw ArgumentException otherwise, as
            // an unknown mode does. Because the zero-quantity check runs first, a bad version on a
            // zero-quantity line surfaces as CardRuleException instead.
            rows.Add(q.Mode switch
            {
                11 => version == 0 ? AktarTahsilatBankaPanaromaya(context) : AktarTahsilatBankaPanaromayaV2(context),
                17 => version == 0 ? AktarCariHareketPanaromaya(context) : AktarCariHareketPanaromayaV2(context),
                12 => version switch
                {
                    0 => AktarFaturaPanaromaya(context),
                    1 => AktarFaturaPanaromayaV2(context),
                    2 => AktarFaturaPanaromayaVK(context),
                    _ => throw new ArgumentException("Aktarım modu geçersiz.")
                },
                13 => version switch
                {
                    0 => AktarFaturaPanaromayaIade(context),
                    1 => AktarFaturaPanaromayaIadeV2(context),
                    2 => AktarFaturaPanaromayaIadeVK(context),
                    _ => throw new ArgumentException("Aktarım modu geçersiz.")
                },
                _ => throw new ArgumentException("Aktarım modu geçersiz.")
            });
        }

        // Line-based documents report their version unchanged. Single-row documents report version
        // 2 as 1 and other values as they are. Example: mode 11 at version 2 uses the V2 builder
        // and reports 1, while mode 12 at version 2 uses the VK builder and reports 2.
        return new PanoramaMappedDocument(type, !lineBased && version == 2 ? 1 : version, rows);
    }

    /// <summary>
    /// Single-row builder for mode 11 at version 0. Tutar is copied straight from the record,
    /// Islemtip is fixed at 33, and the reference fills both Referans and Makbuzno. At this version
    /// BankaTextKod is the raw parameter value with no default.
    /// </summary>
    public static Dictionary<string, object> AktarTahsilatBankaPanaromaya(PanoramaPayload payload)
    {
        // Only the header row is read, and the placeholder line in the payload is ignored.
        var by = payload.Row;

        // Every date field in the dictionary takes this one value, and Yil is its year.
        var d = by.Date("Tarih");
        // The resolved salesman fills Stkod, TcpStkod and Tahsilatstkod alike. Banka, Bankasube
        // and the other free-text fields stay empty, and the remaining status values are fixed.
        return new Dictionary<string, object>
        {
            ["Distkod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Tip"] = payload.Type,
            ["Musterikod"] = by.Text("CariKodu"),
            ["Stkod"] = payload.SalesCode,
            ["Aciklama"] = by.Text("Aciklama"),
            ["Islemtarihi"] = d,
            ["Vadetarihi"] = d,
            ["Odemetarihi"] = d,
            ["Bakiyekod"] = payload.BalanceCode,
            ["Durum"] = 0,
            ["Islemtip"] = 33,
            ["Odendi"] = 1,
            ["Referans"] = payload.Reference,
            ["Acikkapali"] = 0,
            ["TcpStkod"] = payload.SalesCode,
            ["Tahsilatstkod"] = payload.SalesCode,
            ["Makbuzno"] = payload.Reference,
            ["Belgeno"] = "",
            ["Tutar"] = by.Number("Tutar"),
            ["Giristip"] = 6,
            ["Basimdurum"] = 0,
            ["Banka"] = "",
            ["Bankasube"] = "",
            ["Esasborclu"] = "",
            ["Kesideyeri"] = "",
            ["Kartno"] = "",
            ["BankaTextKod"] = payload.BankCode,
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["OnayTarihi"] = d,
        };
    }

    /// <summary>
    /// Single-row builder for mode 17 at version 0. It differs from the mode 11 layout in two
    /// fields: Islemtip comes from payload.OperationType instead of the fixed 33, and the amount is
    /// Borc plus Alacak instead of Tutar.
    /// </summary>
    public static Dictionary<string, object> AktarCariHareketPanaromaya(PanoramaPayload payload)
    {
        // Only the header row is read; the placeholder line is never queried.
        var by = payload.Row;

        // This single date feeds every date field, and Yil is its year.
        var d = by.Date("Tarih");
        // Tutar adds both sides, so Borc 0 and Alacak 250 give 250, while Borc 40 and Alacak 10
        // give 50. The reference again fills both Referans and Makbuzno.
        return new Dictionary<string, object>
        {
            ["Distkod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Tip"] = payload.Type,
            ["Musterikod"] = by.Text("CariKodu"),
            ["Stkod"] = payload.SalesCode,
            ["Aciklama"] = by.Text("Aciklama"),
            ["Islemtarihi"] = d,
            ["Vadetarihi"] = d,
            ["Odemetarihi"] = d,
            ["Bakiyekod"] = payload.BalanceCode,
            ["Durum"] = 0,
            ["Islemtip"] = payload.OperationType,
            ["Odendi"] = 1,
            ["Referans"] = payload.Reference,
            ["Acikkapali"] = 0,
            ["TcpStkod"] = payload.SalesCode,
            ["Tahsilatstkod"] = payload.SalesCode,
            ["Makbuzno"] = payload.Reference,
            ["Belgeno"] = "",
            ["Tutar"] = by.Number("Borc") + by.Number("Alacak"),
            ["Giristip"] = 6,
            ["Basimdurum"] = 0,
            ["Banka"] = "",
            ["Bankasube"] = "",
            ["Esasborclu"] = "",
            ["Kesideyeri"] = "",
            ["Kartno"] = "",
            ["BankaTextKod"] = payload.BankCode,
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["OnayTarihi"] = d,
        };
    }

    /// <summary>
    /// Mode 11 builder for every nonzero version. It matches the version 0 layout, except that
    /// Banka gives way to HesapNo fixed at "1", Bankasube becomes "1", and MatbuNo repeats the
    /// reference. On this path Build supplies the default bank code when the parameter is exactly
    /// empty.
    /// </summary>
    public static Dictionary<string, object> AktarTahsilatBankaPanaromayaV2(PanoramaPayload payload)
    {
        // Only the header row is read.
        var by = payload.Row;

        // This one date fills every date field, and Yil is its year.
        var d = by.Date("Tarih");
        // Tutar comes from the record's Tutar, and Islemtip stays fixed at 33, as in the version 0
        // layout.
        return new Dictionary<string, object>
        {
            ["Distkod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Tip"] = payload.Type,
            ["Musterikod"] = by.Text("CariKodu"),
            ["Stkod"] = payload.SalesCode,
            ["Aciklama"] = by.Text("Aciklama"),
            ["Islemtarihi"] = d,
            ["Vadetarihi"] = d,
            ["Odemetarihi"] = d,
            ["Bakiyekod"] = payload.BalanceCode,
            ["Durum"] = 0,
            ["Islemtip"] = 33,
            ["Odendi"] = 1,
            ["Referans"] = payload.Reference,
            ["Acikkapali"] = 0,
            ["TcpStkod"] = payload.SalesCode,
            ["Tahsilatstkod"] = payload.SalesCode,
            ["Makbuzno"] = payload.Reference,
            ["Belgeno"] = "",
            ["Tutar"] = by.Number("Tutar"),
            ["Giristip"] = 6,
            ["Basimdurum"] = 0,
            ["HesapNo"] = "1",
            ["Bankasube"] = "1",
            ["Esasborclu"] = "",
            ["Kesideyeri"] = "",
            ["Kartno"] = "",
            ["MatbuNo"] = payload.Reference,
            ["BankaTextKod"] = payload.BankCode,
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["OnayTarihi"] = d,
        };
    }

    /// <summary>
    /// Mode 17 builder for every nonzero version. Compared with the version 0 layout, Islemtip is
    /// fixed at 33, so q.OperationType has no effect here, and Aciklama gets TuruSozel and a space
    /// in front.
    /// </summary>
    public static Dictionary<string, object> AktarCariHareketPanaromayaV2(PanoramaPayload payload)
    {
        // Only the header row is read.
        var by = payload.Row;

        // This shared date fills every date field, and Yil is its year.
        var d = by.Date("Tarih");
        // Example: TuruSozel "X" with Aciklama "Y" gives "X Y"; an empty TuruSozel still leaves
        // the leading space. Tutar stays Borc plus Alacak.
        return new Dictionary<string, object>
        {
            ["Distkod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Tip"] = payload.Type,
            ["Musterikod"] = by.Text("CariKodu"),
            ["Stkod"] = payload.SalesCode,
            ["Aciklama"] = by.Text("TuruSozel") + " " + by.Text("Aciklama"),
            ["Islemtarihi"] = d,
            ["Vadetarihi"] = d,
            ["Odemetarihi"] = d,
            ["Bakiyekod"] = payload.BalanceCode,
            ["Durum"] = 0,
            ["Islemtip"] = 33,
            ["Odendi"] = 1,
            ["Referans"] = payload.Reference,
            ["Acikkapali"] = 0,
            ["TcpStkod"] = payload.SalesCode,
            ["Tahsilatstkod"] = payload.SalesCode,
            ["Makbuzno"] = payload.Reference,
            ["Belgeno"] = "",
            ["Tutar"] = by.Number("Borc") + by.Number("Alacak"),
            ["Giristip"] = 6,
            ["Basimdurum"] = 0,
            ["Banka"] = "",
            ["Bankasube"] = "",
            ["Esasborclu"] = "",
            ["Kesideyeri"] = "",
            ["Kartno"] = "",
            ["BankaTextKod"] = payload.BankCode,
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["OnayTarihi"] = d,
        };
    }

    /// <summary>
    /// Sale invoice builder for mode 12 at version 0, called once per line. Header totals are
    /// summed over all lines and repeated on every row. Quantity, prices, discount amounts and
    /// percentages, product and unit come from the current line. Tur is fixed at 0 and Harekettip
    /// at 1.
    /// </summary>
    public static Dictionary<string, object> AktarFaturaPanaromaya(PanoramaPayload payload)
    {
        // The current line. Unit prices divide by its AnaMiktari, which Build has already rejected
        // when zero.
        var l = payload.Line;
        // All of the record's lines, used for the header totals and for UrunCesitSayisi.
        var ls = payload.Lines;
        // The header row supplies the customer code and name, the document number and the date.
        var by = payload.Row;

        // This date fills every date field of the row, and Yil is its year.
        var d = by.Date("Tarih");
        // Example: lines with Brut 100 and 50 give Bruttutar 150 and UrunCesitSayisi 2 on both
        // rows, and the first line, with Net 80 and AnaMiktari 4, gets Birimfiyat 25 and
        // Detaynetfiyat 20. Nettutar sums GenelTutar, not Net. Stkod is mapped from the line's own
        // salesman fields, not from the salesman Build resolved. The payload's bank, type and
        // balance values are not read here.
        return new Dictionary<string, object>
        {
            ["LngDistKod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Belgetip"] = 0,
            ["AcikKapali"] = 0,
            ["BasimKod"] = 1,
            ["Kayittip"] = 0,
            ["UrunAdi"] = "",
            ["MasrafTutari"] = 0,
            ["UrunCesitSayisi"] = ls.Count,
            ["KomisyonTutari"] = 0,
            ["Iskontoyuzde1"] = 0,
            ["Iskontoyuzde2"] = 0,
            ["Iskontoyuzde3"] = 0,
            ["Sevktarihi"] = d,
            ["Bruttutar"] = ls.Sum(x => x.Number("Brut")),
            ["Miktar"] = l.Number("AnaMiktari"),
            ["Ayristirildi"] = 1,
            ["TevkifatKdv"] = 0,
            ["TevkifatToplam"] = 0,
            ["TeslimTarihi"] = d,
            ["SatisTip"] = 1,
            ["DetayOtl"] = 0,
            ["DistVadeGunFarki"] = 0,
            ["Giristipi"] = 8,
            ["KdvOrani"] = l.Number("KdvOran"),
            ["Kdvtutari"] = ls.Sum(x => x.Number("Kdv")),
            ["Nettutar"] = ls.Sum(x => x.Number("GenelTutar")),
            ["Iskontotutari"] = ls.Sum(x => x.Number("IskTutari")),
            ["EBelge"] = 0,
            ["Isktutar1"] = l.Number("Isk1Tutar"),
            ["Isktutar2"] = l.Number("Isk2Tutar"),
            ["Isktutar3"] = l.Number("Isk3Tutar"),
            ["Isktutar4"] = l.Number("Isk4Tutar"),
            ["Isktutar5"] = l.Number("Isk5Tutar"),
            ["Isktutar6"] = l.Number("Isk6Tutar"),
            ["Isktutar7"] = 0,
            ["Isktutar8"] = 0,
            ["Promosyonuruntutar"] = 0,
            ["PuanIskYuzde"] = 0,
            ["Puantutar"] = 0,
            ["BonusIskYuzde"] = 0,
            ["Bonustutar"] = 0,
            ["Urunkod"] = l.Text("MalzemeKodu"),
            ["DepoKod"] = payload.Depot,
            ["Tur"] = 0,
            ["Urunbirim"] = l.Text("MalzemeBirim"),
            ["Birimfiyat"] = l.Number("Brut") / l.Number("AnaMiktari"),
            ["Detaykdvoran"] = l.Number("KdvOran"),
            ["Detaynetfiyat"] = l.Number("Net") / l.Number("AnaMiktari"),
            ["Detayisktutar"] = l.Number("IskTutari"),
            ["DetayKomisyonTutari"] = 0,
            ["OTVTutar"] = 0,
            ["Otv"] = 0,
            ["Iskyuzde1"] = l.Number("Isk1"),
            ["Iskyuzde2"] = l.Number("Isk2"),
            ["Iskyuzde3"] = l.Number("Isk3"),
            ["Iskyuzde4"] = l.Number("Isk4"),
            ["Iskyuzde5"] = l.Number("Isk5"),
            ["Iskyuzde6"] = l.Number("Isk6"),
            ["Iskyuzde7"] = 0,
            ["Iskyuzde8"] = 0,
            ["BelgeSira"] = 0,
            ["Kalanmiktar"] = 0,
            ["IskProHesapTipi"] = 0,
            ["DistTedarikciMusteri"] = 0,
            ["BelgeUrunkod"] = l.Text("MalzemeKodu"),
            ["Birimsira"] = 1,
            ["Sevkmiktar"] = l.Number("AnaMiktari"),
            ["DetayUrun"] = 0,
            ["Cevrim"] = 1,
            ["Detayuruncevrim"] = 1,
            ["Odemetip"] = 0,
            ["Vadegunu"] = 0,
            ["Stoktip"] = -1,
            ["Harekettip"] = 1,
            ["MusteriKod"] = by.Text("CariKodu"),
            ["Stkod"] = SalesCode(l.Text("PlasiyerKodu"), l.Text("PlasiyerKoduEsleme")),
            ["Aciklama"] = "Quantum Erp",
            ["Islemtarihi"] = d,
            ["VadeTarihi"] = d,
            ["Durum"] = 0,
            ["Referans"] = payload.Reference,
            ["Matbuno"] = by.Text("No"),
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["HediyeUrunSira"] = payload.Ordinal,
            ["Kalemsira"] = payload.Ordinal,
            ["StIskProYetkileriniDikkateAl"] = false,
            ["EArsiv"] = 0,
            ["EBelgeDurum"] = 0,
            ["IskontoUygulansinmi"] = true,
            ["IsBildirimOlussunMu"] = false,
            ["SCBelgeNum"] = 0,
            ["BirinciBirimFiyatKontrol"] = false,
        };
    }

    /// <summary>
    /// Sale invoice builder for mode 12 at version 1. It produces the same keys and values as
    /// AktarFaturaPanaromaya, including the division by AnaMiktari that Build guards.
    /// </summary>
    public static Dictionary<string, object> AktarFaturaPanaromayaV2(PanoramaPayload payload)
    {
        // The current line, whose AnaMiktari divides Brut and Net into unit prices.
        var l = payload.Line;
        // All lines, summed into the header totals repeated on every row.
        var ls = payload.Lines;
        var by = payload.Row;

        // This date fills every date field, and Yil is its year.
        var d = by.Date("Tarih");
        return new Dictionary<string, object>
        {
            ["LngDistKod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Belgetip"] = 0,
            ["AcikKapali"] = 0,
            ["BasimKod"] = 1,
            ["Kayittip"] = 0,
            ["UrunAdi"] = "",
            ["MasrafTutari"] = 0,
            ["UrunCesitSayisi"] = ls.Count,
            ["KomisyonTutari"] = 0,
            ["Iskontoyuzde1"] = 0,
            ["Iskontoyuzde2"] = 0,
            ["Iskontoyuzde3"] = 0,
            ["Sevktarihi"] = d,
            ["Bruttutar"] = ls.Sum(x => x.Number("Brut")),
            ["Miktar"] = l.Number("AnaMiktari"),
            ["Ayristirildi"] = 1,
            ["TevkifatKdv"] = 0,
            ["TevkifatToplam"] = 0,
            ["TeslimTarihi"] = d,
            ["SatisTip"] = 1,
            ["DetayOtl"] = 0,
            ["DistVadeGunFarki"] = 0,
            ["Giristipi"] = 8,
            ["KdvOrani"] = l.Number("KdvOran"),
            ["Kdvtutari"] = ls.Sum(x => x.Number("Kdv")),
            ["Nettutar"] = ls.Sum(x => x.Number("GenelTutar")),
            ["Iskontotutari"] = ls.Sum(x => x.Number("IskTutari")),
            ["EBelge"] = 0,
            ["Isktutar1"] = l.Number("Isk1Tutar"),
            ["Isktutar2"] = l.Number("Isk2Tutar"),
            ["Isktutar3"] = l.Number("Isk3Tutar"),
            ["Isktutar4"] = l.Number("Isk4Tutar"),
            ["Isktutar5"] = l.Number("Isk5Tutar"),
            ["Isktutar6"] = l.Number("Isk6Tutar"),
            ["Isktutar7"] = 0,
            ["Isktutar8"] = 0,
            ["Promosyonuruntutar"] = 0,
            ["PuanIskYuzde"] = 0,
            ["Puantutar"] = 0,
            ["BonusIskYuzde"] = 0,
            ["Bonustutar"] = 0,
            ["Urunkod"] = l.Text("MalzemeKodu"),
            ["DepoKod"] = payload.Depot,
            ["Tur"] = 0,
            ["Urunbirim"] = l.Text("MalzemeBirim"),
            ["Birimfiyat"] = l.Number("Brut") / l.Number("AnaMiktari"),
            ["Detaykdvoran"] = l.Number("KdvOran"),
            ["Detaynetfiyat"] = l.Number("Net") / l.Number("AnaMiktari"),
            ["Detayisktutar"] = l.Number("IskTutari"),
            ["DetayKomisyonTutari"] = 0,
            ["OTVTutar"] = 0,
            ["Otv"] = 0,
            ["Iskyuzde1"] = l.Number("Isk1"),
            ["Iskyuzde2"] = l.Number("Isk2"),
            ["Iskyuzde3"] = l.Number("Isk3"),
            ["Iskyuzde4"] = l.Number("Isk4"),
            ["Iskyuzde5"] = l.Number("Isk5"),
            ["Iskyuzde6"] = l.Number("Isk6"),
            ["Iskyuzde7"] = 0,
            ["Iskyuzde8"] = 0,
            ["BelgeSira"] = 0,
            ["Kalanmiktar"] = 0,
            ["IskProHesapTipi"] = 0,
            ["DistTedarikciMusteri"] = 0,
            ["BelgeUrunkod"] = l.Text("MalzemeKodu"),
            ["Birimsira"] = 1,
            ["Sevkmiktar"] = l.Number("AnaMiktari"),
            ["DetayUrun"] = 0,
            ["Cevrim"] = 1,
            ["Detayuruncevrim"] = 1,
            ["Odemetip"] = 0,
            ["Vadegunu"] = 0,
            ["Stoktip"] = -1,
            ["Harekettip"] = 1,
            ["MusteriKod"] = by.Text("CariKodu"),
            ["Stkod"] = SalesCode(l.Text("PlasiyerKodu"), l.Text("PlasiyerKoduEsleme")),
            ["Aciklama"] = "Quantum Erp",
            ["Islemtarihi"] = d,
            ["VadeTarihi"] = d,
            ["Durum"] = 0,
            ["Referans"] = payload.Reference,
            ["Matbuno"] = by.Text("No"),
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["HediyeUrunSira"] = payload.Ordinal,
            ["Kalemsira"] = payload.Ordinal,
            ["StIskProYetkileriniDikkateAl"] = false,
            ["EArsiv"] = 0,
            ["EBelgeDurum"] = 0,
            ["IskontoUygulansinmi"] = true,
            ["IsBildirimOlussunMu"] = false,
            ["SCBelgeNum"] = 0,
            ["BirinciBirimFiyatKontrol"] = false,
        };
    }

    /// <summary>
    /// Return invoice builder for mode 13 at version 0. Unlike the sale builders, it tolerates a
    /// zero AnaMiktari by falling back to Miktar. It writes payload.ReturnType to Tur and
    /// payload.PriceType to FiyatHesaplamaTipi, adds IadeNedeni and DetayIadeNedeni fixed at 0, and
    /// sets Harekettip to 18.
    /// </summary>
    public static Dictionary<string, object> AktarFaturaPanaromayaIade(PanoramaPayload payload)
    {
        // The current line supplies the quantity, prices, discounts and product.
        var l = payload.Line;
        var ls = payload.Lines;
        var by = payload.Row;

        // This date fills every date field, and Yil is its year.
        var d = by.Date("Tarih");
        // The quantity used for Miktar, Sevkmiktar and both unit prices.
        var t = l.Number("AnaMiktari");
        // Example: AnaMiktari 0 and Miktar 3 with Brut 90 give quantity 3 and Birimfiyat 30. Build
        // has already rejected the case where both values are zero.
        if (t == 0) t = l.Number("Miktar");
        // The header totals still sum every line and ignore the fallback. Stkod is mapped from the
        // line's own salesman fields.
        return new Dictionary<string, object>
        {
            ["LngDistKod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Belgetip"] = 0,
            ["AcikKapali"] = 0,
            ["BasimKod"] = 1,
            ["Kayittip"] = 0,
            ["UrunAdi"] = "",
            ["MasrafTutari"] = 0,
            ["UrunCesitSayisi"] = ls.Count,
            ["KomisyonTutari"] = 0,
            ["Iskontoyuzde1"] = 0,
            ["Iskontoyuzde2"] = 0,
            ["Iskontoyuzde3"] = 0,
            ["Sevktarihi"] = d,
            ["Bruttutar"] = ls.Sum(x => x.Number("Brut")),
            ["Miktar"] = t,
            ["Ayristirildi"] = 1,
            ["TevkifatKdv"] = 0,
            ["TevkifatToplam"] = 0,
            ["TeslimTarihi"] = d,
            ["SatisTip"] = 1,
            ["DetayOtl"] = 0,
            ["DistVadeGunFarki"] = 0,
            ["Giristipi"] = 8,
            ["KdvOrani"] = l.Number("KdvOran"),
            ["Kdvtutari"] = ls.Sum(x => x.Number("Kdv")),
            ["Nettutar"] = ls.Sum(x => x.Number("GenelTutar")),
            ["Iskontotutari"] = ls.Sum(x => x.Number("IskTutari")),
            ["EBelge"] = 0,
            ["Isktutar1"] = l.Number("Isk1Tutar"),
            ["Isktutar2"] = l.Number("Isk2Tutar"),
            ["Isktutar3"] = l.Number("Isk3Tutar"),
            ["Isktutar4"] = l.Number("Isk4Tutar"),
            ["Isktutar5"] = l.Number("Isk5Tutar"),
            ["Isktutar6"] = l.Number("Isk6Tutar"),
            ["Isktutar7"] = 0,
            ["Isktutar8"] = 0,
            ["Promosyonuruntutar"] = 0,
            ["PuanIskYuzde"] = 0,
            ["Puantutar"] = 0,
            ["BonusIskYuzde"] = 0,
            ["Bonustutar"] = 0,
            ["Urunkod"] = l.Text("MalzemeKodu"),
            ["DepoKod"] = payload.Depot,
            ["Tur"] = payload.ReturnType,
            ["FiyatHesaplamaTipi"] = payload.PriceType,
            ["IadeNedeni"] = 0,
            ["DetayIadeNedeni"] = 0,
            ["Urunbirim"] = l.Text("MalzemeBirim"),
            ["Birimfiyat"] = l.Number("Brut") / t,
            ["Detaykdvoran"] = l.Number("KdvOran"),
            ["Detaynetfiyat"] = l.Number("Net") / t,
            ["Detayisktutar"] = l.Number("IskTutari"),
            ["DetayKomisyonTutari"] = 0,
            ["OTVTutar"] = 0,
            ["Otv"] = 0,
            ["Iskyuzde1"] = l.Number("Isk1"),
            ["Iskyuzde2"] = l.Number("Isk2"),
            ["Iskyuzde3"] = l.Number("Isk3"),
            ["Iskyuzde4"] = l.Number("Isk4"),
            ["Iskyuzde5"] = l.Number("Isk5"),
            ["Iskyuzde6"] = l.Number("Isk6"),
            ["Iskyuzde7"] = 0,
            ["Iskyuzde8"] = 0,
            ["BelgeSira"] = 0,
            ["Kalanmiktar"] = 0,
            ["IskProHesapTipi"] = 0,
            ["DistTedarikciMusteri"] = 0,
            ["BelgeUrunkod"] = l.Text("MalzemeKodu"),
            ["Birimsira"] = 1,
            ["Sevkmiktar"] = t,
            ["DetayUrun"] = 0,
            ["Cevrim"] = 1,
            ["Detayuruncevrim"] = 1,
            ["Odemetip"] = 0,
            ["Vadegunu"] = 0,
            ["Stoktip"] = -1,
            ["Harekettip"] = 18,
            ["MusteriKod"] = by.Text("CariKodu"),
            ["Stkod"] = SalesCode(l.Text("PlasiyerKodu"), l.Text("PlasiyerKoduEsleme")),
            ["Aciklama"] = "Quantum Erp",
            ["Islemtarihi"] = d,
            ["VadeTarihi"] = d,
            ["Durum"] = 0,
            ["Referans"] = payload.Reference,
            ["Matbuno"] = by.Text("No"),
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["HediyeUrunSira"] = payload.Ordinal,
            ["Kalemsira"] = payload.Ordinal,
            ["StIskProYetkileriniDikkateAl"] = false,
            ["EArsiv"] = 0,
            ["EBelgeDurum"] = 0,
            ["IskontoUygulansinmi"] = true,
            ["IsBildirimOlussunMu"] = false,
            ["SCBelgeNum"] = 0,
            ["BirinciBirimFiyatKontrol"] = false,
        };
    }

    /// <summary>
    /// Return invoice builder for mode 13 at version 1. It has no Miktar fallback and divides by
    /// AnaMiktari directly, which is why Build rejects any zero AnaMiktari at this version. It sets
    /// Tur from payload.ReturnType and Harekettip to 18, but writes no FiyatHesaplamaTipi or
    /// IadeNedeni fields.
    /// </summary>
    public static Dictionary<string, object> AktarFaturaPanaromayaIadeV2(PanoramaPayload payload)
    {
        // The current line, whose AnaMiktari is the divisor for Birimfiyat and Detaynetfiyat.
        var l = payload.Line;
        var ls = payload.Lines;
        var by = payload.Row;

        // This date fills every date field, and Yil is its year.
        var d = by.Date("Tarih");
        // Example: Brut 60, Net 48 and AnaMiktari 3 give Birimfiyat 20 and Detaynetfiyat 16.
        // Totals repeat the sums over all lines.
        return new Dictionary<string, object>
        {
            ["LngDistKod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Belgetip"] = 0,
            ["AcikKapali"] = 0,
            ["BasimKod"] = 1,
            ["Kayittip"] = 0,
            ["UrunAdi"] = "",
            ["MasrafTutari"] = 0,
            ["UrunCesitSayisi"] = ls.Count,
            ["KomisyonTutari"] = 0,
            ["Iskontoyuzde1"] = 0,
            ["Iskontoyuzde2"] = 0,
            ["Iskontoyuzde3"] = 0,
            ["Sevktarihi"] = d,
            ["Bruttutar"] = ls.Sum(x => x.Number("Brut")),
            ["Miktar"] = l.Number("AnaMiktari"),
            ["Ayristirildi"] = 1,
            ["TevkifatKdv"] = 0,
            ["TevkifatToplam"] = 0,
            ["TeslimTarihi"] = d,
            ["SatisTip"] = 1,
            ["DetayOtl"] = 0,
            ["DistVadeGunFarki"] = 0,
            ["Giristipi"] = 8,
            ["KdvOrani"] = l.Number("KdvOran"),
            ["Kdvtutari"] = ls.Sum(x => x.Number("Kdv")),
            ["Nettutar"] = ls.Sum(x => x.Number("GenelTutar")),
            ["Iskontotutari"] = ls.Sum(x => x.Number("IskTutari")),
            ["EBelge"] = 0,
            ["Isktutar1"] = l.Number("Isk1Tutar"),
            ["Isktutar2"] = l.Number("Isk2Tutar"),
            ["Isktutar3"] = l.Number("Isk3Tutar"),
            ["Isktutar4"] = l.Number("Isk4Tutar"),
            ["Isktutar5"] = l.Number("Isk5Tutar"),
            ["Isktutar6"] = l.Number("Isk6Tutar"),
            ["Isktutar7"] = 0,
            ["Isktutar8"] = 0,
            ["Promosyonuruntutar"] = 0,
            ["PuanIskYuzde"] = 0,
            ["Puantutar"] = 0,
            ["BonusIskYuzde"] = 0,
            ["Bonustutar"] = 0,
            ["Urunkod"] = l.Text("MalzemeKodu"),
            ["DepoKod"] = payload.Depot,
            ["Tur"] = payload.ReturnType,
            ["Urunbirim"] = l.Text("MalzemeBirim"),
            ["Birimfiyat"] = l.Number("Brut") / l.Number("AnaMiktari"),
            ["Detaykdvoran"] = l.Number("KdvOran"),
            ["Detaynetfiyat"] = l.Number("Net") / l.Number("AnaMiktari"),
            ["Detayisktutar"] = l.Number("IskTutari"),
            ["DetayKomisyonTutari"] = 0,
            ["OTVTutar"] = 0,
            ["Otv"] = 0,
            ["Iskyuzde1"] = l.Number("Isk1"),
            ["Iskyuzde2"] = l.Number("Isk2"),
            ["Iskyuzde3"] = l.Number("Isk3"),
            ["Iskyuzde4"] = l.Number("Isk4"),
            ["Iskyuzde5"] = l.Number("Isk5"),
            ["Iskyuzde6"] = l.Number("Isk6"),
            ["Iskyuzde7"] = 0,
            ["Iskyuzde8"] = 0,
            ["BelgeSira"] = 0,
            ["Kalanmiktar"] = 0,
            ["IskProHesapTipi"] = 0,
            ["DistTedarikciMusteri"] = 0,
            ["BelgeUrunkod"] = l.Text("MalzemeKodu"),
            ["Birimsira"] = 1,
            ["Sevkmiktar"] = l.Number("AnaMiktari"),
            ["DetayUrun"] = 0,
            ["Cevrim"] = 1,
            ["Detayuruncevrim"] = 1,
            ["Odemetip"] = 0,
            ["Vadegunu"] = 0,
            ["Stoktip"] = -1,
            ["Harekettip"] = 18,
            ["MusteriKod"] = by.Text("CariKodu"),
            ["Stkod"] = SalesCode(l.Text("PlasiyerKodu"), l.Text("PlasiyerKoduEsleme")),
            ["Aciklama"] = "Quantum Erp",
            ["Islemtarihi"] = d,
            ["VadeTarihi"] = d,
            ["Durum"] = 0,
            ["Referans"] = payload.Reference,
            ["Matbuno"] = by.Text("No"),
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["HediyeUrunSira"] = payload.Ordinal,
            ["Kalemsira"] = payload.Ordinal,
            ["StIskProYetkileriniDikkateAl"] = false,
            ["EArsiv"] = 0,
            ["EBelgeDurum"] = 0,
            ["IskontoUygulansinmi"] = true,
            ["IsBildirimOlussunMu"] = false,
            ["SCBelgeNum"] = 0,
            ["BirinciBirimFiyatKontrol"] = false,
        };
    }

    /// <summary>
    /// Return invoice builder for mode 13 at version 2. It has the same fields and the same Miktar
    /// fallback as AktarFaturaPanaromayaIade, with Tur from payload.ReturnType and
    /// FiyatHesaplamaTipi from payload.PriceType.
    /// </summary>
    public static Dictionary<string, object> AktarFaturaPanaromayaIadeVK(PanoramaPayload payload)
    {
        var l = payload.Line;
        var ls = payload.Lines;
        var by = payload.Row;

        // This date fills every date field, and Yil is its year.
        var d = by.Date("Tarih");
        // The quantity falls back to Miktar when AnaMiktari is zero. Build passes such a line only
        // when Miktar is nonzero.
        var t = l.Number("AnaMiktari");
        if (t == 0) t = l.Number("Miktar");
        // Example: AnaMiktari 0, Miktar 2 and Net 50 give Detaynetfiyat 25, and Miktar and
        // Sevkmiktar both report 2.
        return new Dictionary<string, object>
        {
            ["LngDistKod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Belgetip"] = 0,
            ["AcikKapali"] = 0,
            ["BasimKod"] = 1,
            ["Kayittip"] = 0,
            ["UrunAdi"] = "",
            ["MasrafTutari"] = 0,
            ["UrunCesitSayisi"] = ls.Count,
            ["KomisyonTutari"] = 0,
            ["Iskontoyuzde1"] = 0,
            ["Iskontoyuzde2"] = 0,
            ["Iskontoyuzde3"] = 0,
            ["Sevktarihi"] = d,
            ["Bruttutar"] = ls.Sum(x => x.Number("Brut")),
            ["Miktar"] = t,
            ["Ayristirildi"] = 1,
            ["TevkifatKdv"] = 0,
            ["TevkifatToplam"] = 0,
            ["TeslimTarihi"] = d,
            ["SatisTip"] = 1,
            ["DetayOtl"] = 0,
            ["DistVadeGunFarki"] = 0,
            ["Giristipi"] = 8,
            ["KdvOrani"] = l.Number("KdvOran"),
            ["Kdvtutari"] = ls.Sum(x => x.Number("Kdv")),
            ["Nettutar"] = ls.Sum(x => x.Number("GenelTutar")),
            ["Iskontotutari"] = ls.Sum(x => x.Number("IskTutari")),
            ["EBelge"] = 0,
            ["Isktutar1"] = l.Number("Isk1Tutar"),
            ["Isktutar2"] = l.Number("Isk2Tutar"),
            ["Isktutar3"] = l.Number("Isk3Tutar"),
            ["Isktutar4"] = l.Number("Isk4Tutar"),
            ["Isktutar5"] = l.Number("Isk5Tutar"),
            ["Isktutar6"] = l.Number("Isk6Tutar"),
            ["Isktutar7"] = 0,
            ["Isktutar8"] = 0,
            ["Promosyonuruntutar"] = 0,
            ["PuanIskYuzde"] = 0,
            ["Puantutar"] = 0,
            ["BonusIskYuzde"] = 0,
            ["Bonustutar"] = 0,
            ["Urunkod"] = l.Text("MalzemeKodu"),
            ["DepoKod"] = payload.Depot,
            ["Tur"] = payload.ReturnType,
            ["FiyatHesaplamaTipi"] = payload.PriceType,
            ["IadeNedeni"] = 0,
            ["DetayIadeNedeni"] = 0,
            ["Urunbirim"] = l.Text("MalzemeBirim"),
            ["Birimfiyat"] = l.Number("Brut") / t,
            ["Detaykdvoran"] = l.Number("KdvOran"),
            ["Detaynetfiyat"] = l.Number("Net") / t,
            ["Detayisktutar"] = l.Number("IskTutari"),
            ["DetayKomisyonTutari"] = 0,
            ["OTVTutar"] = 0,
            ["Otv"] = 0,
            ["Iskyuzde1"] = l.Number("Isk1"),
            ["Iskyuzde2"] = l.Number("Isk2"),
            ["Iskyuzde3"] = l.Number("Isk3"),
            ["Iskyuzde4"] = l.Number("Isk4"),
            ["Iskyuzde5"] = l.Number("Isk5"),
            ["Iskyuzde6"] = l.Number("Isk6"),
            ["Iskyuzde7"] = 0,
            ["Iskyuzde8"] = 0,
            ["BelgeSira"] = 0,
            ["Kalanmiktar"] = 0,
            ["IskProHesapTipi"] = 0,
            ["DistTedarikciMusteri"] = 0,
            ["BelgeUrunkod"] = l.Text("MalzemeKodu"),
            ["Birimsira"] = 1,
            ["Sevkmiktar"] = t,
            ["DetayUrun"] = 0,
            ["Cevrim"] = 1,
            ["Detayuruncevrim"] = 1,
            ["Odemetip"] = 0,
            ["Vadegunu"] = 0,
            ["Stoktip"] = -1,
            ["Harekettip"] = 18,
            ["MusteriKod"] = by.Text("CariKodu"),
            ["Stkod"] = SalesCode(l.Text("PlasiyerKodu"), l.Text("PlasiyerKoduEsleme")),
            ["Aciklama"] = "Quantum Erp",
            ["Islemtarihi"] = d,
            ["VadeTarihi"] = d,
            ["Durum"] = 0,
            ["Referans"] = payload.Reference,
            ["Matbuno"] = by.Text("No"),
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["HediyeUrunSira"] = payload.Ordinal,
            ["Kalemsira"] = payload.Ordinal,
            ["StIskProYetkileriniDikkateAl"] = false,
            ["EArsiv"] = 0,
            ["EBelgeDurum"] = 0,
            ["IskontoUygulansinmi"] = true,
            ["IsBildirimOlussunMu"] = false,
            ["SCBelgeNum"] = 0,
            ["BirinciBirimFiyatKontrol"] = false,
        };
    }

    /// <summary>
    /// Sale invoice builder for mode 12 at version 2. It has the same fields and values as
    /// AktarFaturaPanaromaya, with Tur 0 and Harekettip 1. Build reports this document's version as
    /// 2, whereas single-row documents map version 2 to 1.
    /// </summary>
    public static Dictionary<string, object> AktarFaturaPanaromayaVK(PanoramaPayload payload)
    {
        // The current line, whose nonzero AnaMiktari, guaranteed by Build, divides Brut and Net
        // into unit prices.
        var l = payload.Line;
        var ls = payload.Lines;
        var by = payload.Row;

        // This date fills every date field, and Yil is its year.
        var d = by.Date("Tarih");
        return new Dictionary<string, object>
        {
            ["LngDistKod"] = payload.Distributor,
            ["Yil"] = d.Year,
            ["Belgetip"] = 0,
            ["AcikKapali"] = 0,
            ["BasimKod"] = 1,
            ["Kayittip"] = 0,
            ["UrunAdi"] = "",
            ["MasrafTutari"] = 0,
            ["UrunCesitSayisi"] = ls.Count,
            ["KomisyonTutari"] = 0,
            ["Iskontoyuzde1"] = 0,
            ["Iskontoyuzde2"] = 0,
            ["Iskontoyuzde3"] = 0,
            ["Sevktarihi"] = d,
            ["Bruttutar"] = ls.Sum(x => x.Number("Brut")),
            ["Miktar"] = l.Number("AnaMiktari"),
            ["Ayristirildi"] = 1,
            ["TevkifatKdv"] = 0,
            ["TevkifatToplam"] = 0,
            ["TeslimTarihi"] = d,
            ["SatisTip"] = 1,
            ["DetayOtl"] = 0,
            ["DistVadeGunFarki"] = 0,
            ["Giristipi"] = 8,
            ["KdvOrani"] = l.Number("KdvOran"),
            ["Kdvtutari"] = ls.Sum(x => x.Number("Kdv")),
            ["Nettutar"] = ls.Sum(x => x.Number("GenelTutar")),
            ["Iskontotutari"] = ls.Sum(x => x.Number("IskTutari")),
            ["EBelge"] = 0,
            ["Isktutar1"] = l.Number("Isk1Tutar"),
            ["Isktutar2"] = l.Number("Isk2Tutar"),
            ["Isktutar3"] = l.Number("Isk3Tutar"),
            ["Isktutar4"] = l.Number("Isk4Tutar"),
            ["Isktutar5"] = l.Number("Isk5Tutar"),
            ["Isktutar6"] = l.Number("Isk6Tutar"),
            ["Isktutar7"] = 0,
            ["Isktutar8"] = 0,
            ["Promosyonuruntutar"] = 0,
            ["PuanIskYuzde"] = 0,
            ["Puantutar"] = 0,
            ["BonusIskYuzde"] = 0,
            ["Bonustutar"] = 0,
            ["Urunkod"] = l.Text("MalzemeKodu"),
            ["DepoKod"] = payload.Depot,
            ["Tur"] = 0,
            ["Urunbirim"] = l.Text("MalzemeBirim"),
            ["Birimfiyat"] = l.Number("Brut") / l.Number("AnaMiktari"),
            ["Detaykdvoran"] = l.Number("KdvOran"),
            ["Detaynetfiyat"] = l.Number("Net") / l.Number("AnaMiktari"),
            ["Detayisktutar"] = l.Number("IskTutari"),
            ["DetayKomisyonTutari"] = 0,
            ["OTVTutar"] = 0,
            ["Otv"] = 0,
            ["Iskyuzde1"] = l.Number("Isk1"),
            ["Iskyuzde2"] = l.Number("Isk2"),
            ["Iskyuzde3"] = l.Number("Isk3"),
            ["Iskyuzde4"] = l.Number("Isk4"),
            ["Iskyuzde5"] = l.Number("Isk5"),
            ["Iskyuzde6"] = l.Number("Isk6"),
            ["Iskyuzde7"] = 0,
            ["Iskyuzde8"] = 0,
            ["BelgeSira"] = 0,
            ["Kalanmiktar"] = 0,
            ["IskProHesapTipi"] = 0,
            ["DistTedarikciMusteri"] = 0,
            ["BelgeUrunkod"] = l.Text("MalzemeKodu"),
            ["Birimsira"] = 1,
            ["Sevkmiktar"] = l.Number("AnaMiktari"),
            ["DetayUrun"] = 0,
            ["Cevrim"] = 1,
            ["Detayuruncevrim"] = 1,
            ["Odemetip"] = 0,
            ["Vadegunu"] = 0,
            ["Stoktip"] = -1,
            ["Harekettip"] = 1,
            ["MusteriKod"] = by.Text("CariKodu"),
            ["Stkod"] = SalesCode(l.Text("PlasiyerKodu"), l.Text("PlasiyerKoduEsleme")),
            ["Aciklama"] = "Quantum Erp",
            ["Islemtarihi"] = d,
            ["VadeTarihi"] = d,
            ["Durum"] = 0,
            ["Referans"] = payload.Reference,
            ["Matbuno"] = by.Text("No"),
            ["MusteriAdi"] = by.Text("CariAdi"),
            ["Ilkislemtarihi"] = d,
            ["Sonislemtarihi"] = d,
            ["Onay"] = 1,
            ["HediyeUrunSira"] = payload.Ordinal,
            ["Kalemsira"] = payload.Ordinal,
            ["StIskProYetkileriniDikkateAl"] = false,
            ["EArsiv"] = 0,
            ["EBelgeDurum"] = 0,
            ["IskontoUygulansinmi"] = true,
            ["IsBildirimOlussunMu"] = false,
            ["SCBelgeNum"] = 0,
            ["BirinciBirimFiyatKontrol"] = false,
        };
    }
}
