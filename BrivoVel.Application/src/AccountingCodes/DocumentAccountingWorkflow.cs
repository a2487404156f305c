/*
 * Finds where a row's account choice is stored: the table, key column, row id and account-id
 * columns. It also provides record tests that match account-plan, tax-code, withholding-code and
 * bank records to one document line's codes. DocumentAccountingBindings.Resolve takes a
 * DocumentAccountingKind and a DocumentAccountingRow, sends Invoice and CompanyCard to their own
 * helpers, and picks columns for the other kinds from KalemTuru. It returns null when no column
 * applies. The nested capture classes of DocumentAccountingProjection share state through fields:
 * a DetailLineAccounts line or a tax, withholding or POS record, plus a ProjectionCapture whose
 * outer.projection supplies StringEqual and the company. Those fields must be set before any test
 * method runs, because each method reads them directly.
 */
using System;
namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Selects the path Resolve takes: Invoice and CompanyCard have their own helpers, while Cash,
/// Bank, Customer and Cheque share the KalemTuru switch.
/// </summary>
public enum DocumentAccountingKind
{
    Invoice,
    Cash,
    Bank,
    Customer,
    Cheque,
    CompanyCard
}

/// <summary>
/// Table and Key name the table and its key column, Id is the row's key value and Fields lists
/// every column to set. Fields holds one entry except for Customer with KalemTuru 2 and company
/// card with KaynakTuru 1 and KalemTuru 2, which set two.
/// </summary>
public sealed record DocumentAccountingTarget(string Table, string Key, int Id, string[] Fields);

public static class DocumentAccountingBindings
{
    /// <summary>
    /// Returns null instead of throwing, so callers must read null as no writable target. Example:
    /// Bank, KalemTuru 6, Id 42 gives BankaHareketleri, key ID, id 42, fields [MuhasebeHesapId3].
    /// </summary>
    public static DocumentAccountingTarget? Resolve(
        DocumentAccountingKind kind,
        DocumentAccountingRow row)
    {
        // Ids of zero or below give no target, whatever the kind.
        if (row.Id <= 0) return null;

        // Invoice and CompanyCard are handled first because their table depends on KalemTuru or
        // KaynakTuru, not on the kind alone.
        if (kind == DocumentAccountingKind.Invoice)
            return ResolveDocument(row);

        if (kind == DocumentAccountingKind.CompanyCard)
            return ResolveCompany(row);

        // Each arm guards KalemTuru with its own range, and a value outside it falls to null.
        // Cash: 0 gives MuhasebeHesapId and 1–5 give MuhasebeHesapId2. Bank: 0, 3 and 4 give
        // MuhasebeHesapId, 6 gives MuhasebeHesapId3, and 1, 2 and 5 give MuhasebeHesapId2.
        // Customer: 2 sets both IslemFisiMuhasebeHesapId and MuhasebeHesapId. Cheque: 0 and 3 give
        // MuhasebeHesapId, and 1, 2 and 4 give MuhasebeHesapId2.
        string[]? fields = kind switch
        {
            DocumentAccountingKind.Cash when row.KalemTuru is >= 0 and <= 5 =>
                [row.KalemTuru == 0 ? "MuhasebeHesapId" : "MuhasebeHesapId2"],
            DocumentAccountingKind.Bank when row.KalemTuru is >= 0 and <= 6 =>
            [
                row.KalemTuru switch
                {
                    0 or 3 or 4 => "MuhasebeHesapId",
                    6 => "MuhasebeHesapId3",
                    _ => "MuhasebeHesapId2"
                }
            ],
            DocumentAccountingKind.Customer when row.KalemTuru is >= 0 and <= 2 =>
                row.KalemTuru == 2
                    ? ["IslemFisiMuhasebeHesapId", "MuhasebeHesapId"]
                    : [row.KalemTuru == 0 ? "MuhasebeHesapId" : "MuhasebeHesapId2"],
            DocumentAccountingKind.Cheque when row.KalemTuru is >= 0 and <= 4 =>
            [
                row.KalemTuru is 0 or 3 ? "MuhasebeHesapId" : "MuhasebeHesapId2"
            ],
            _ => null
        };
        // Stops here for an out-of-range KalemTuru, for example Cash with 6 or Customer with -1.
        if (fields == null) return null;

        // Only Cash, Bank, Customer and Cheque reach this switch, so the default arm serves Cheque
        // alone.
        string table = kind switch
        {
            DocumentAccountingKind.Cash => "KasaFisleri",
            DocumentAccountingKind.Bank => "BankaHareketleri",
            DocumentAccountingKind.Customer => "CariHareketleri",
            _ => "CekSenetHareketleri"
        };
        // Cheque rows use key column Id, while Cash, Bank and Customer use ID.
        string key = kind == DocumentAccountingKind.Cheque ? "Id" : "ID";
        return new DocumentAccountingTarget(table, key, row.Id, fields);
    }

    /// <summary>
    /// KalemTuru 3 and 4 target Belgeler keyed by BelgeId. KalemTuru 0, 1, 2, 5 and 6 target
    /// BelgeDetaylari keyed by ID. Each case sets one column, and any other value gives null.
    /// </summary>
    private static DocumentAccountingTarget? ResolveDocument(DocumentAccountingRow row)
    {
        // KalemTuru 7, and any row whose Tipi starts with Yuvarlama under an ordinal,
        // case-sensitive test, get no target. A null Tipi makes the ?. test false, so KalemTuru
        // alone decides.
        if (row.KalemTuru == 7 || row.Tipi?.StartsWith("Yuvarlama", StringComparison.Ordinal) == true)
            return null;

        return row.KalemTuru switch
        {
            0 => new DocumentAccountingTarget("BelgeDetaylari", "ID", row.Id, new[] { "MuhasebeHesapId" }),
            1 => new DocumentAccountingTarget("BelgeDetaylari", "ID", row.Id, new[] { "MuhasebeHesapKdvId" }),
            2 => new DocumentAccountingTarget("BelgeDetaylari", "ID", row.Id, new[] { "MuhasebeHesapEkVergiId" }),
            3 => new DocumentAccountingTarget("Belgeler", "BelgeId", row.Id, new[] { "MuhasebeHesapId" }),
            4 => new DocumentAccountingTarget("Belgeler", "BelgeId", row.Id, new[] { "MuhasebeHesapIhKayId" }),
            5 => new DocumentAccountingTarget("BelgeDetaylari", "ID", row.Id, new[] { "MuhasebeHesapTevkifatId" }),
            6 => new DocumentAccountingTarget("BelgeDetaylari", "ID", row.Id, new[] { "MuhasebeHesapKKEGId" }),
            _ => null
        };
    }

    /// <summary>
    /// KaynakTuru picks the table: 0 gives CariHareketleri keyed by ID, 1 gives KrediKartHarcama
    /// keyed by HarcamaId, and any other value gives null.
    /// </summary>
    private static DocumentAccountingTarget? ResolveCompany(DocumentAccountingRow row)
    {
        if (row.KaynakTuru == 0)
        {
            // KalemTuru 0 gives MuhasebeHesapId, 1 gives MuhasebeHesapId2, and any other value
            // yields null.
            string? field = row.KalemTuru switch
            {
                0 => "MuhasebeHesapId", 1 => "MuhasebeHesapId2", _ => null
            };
            return field == null
                ? null
                : new DocumentAccountingTarget("CariHareketleri", "ID", row.Id, new[] { field });
        }

        if (row.KaynakTuru == 1)
        {
            // Here field only decides whether KalemTuru is 0 or 2. The column array is chosen
            // again below, so KalemTuru 2 writes IslemFisiMuhasebeHesapId and MuhasebeHesapId2.
            string? field = row.KalemTuru switch
            {
                0 => "MuhasebeHesapId", 2 => "IslemFisiMuhasebeHesapId", _ => null
            };
            return field == null
                ? null
                : new DocumentAccountingTarget(
                    "KrediKartHarcama", "HarcamaId", row.Id,
                    row.KalemTuru == 2
                        ? new[] { "IslemFisiMuhasebeHesapId", "MuhasebeHesapId2" }
                        : new[] { "MuhasebeHesapId" });
        }

        return null;
    }
}

/// <summary>
/// Resolve and its helpers read only Id, KalemTuru, KaynakTuru and Tipi from this row. The other
/// properties travel with the row.
/// </summary>
public sealed class DocumentAccountingRow
{
    public int Id { get; set; }
    public int KalemTuru { get; set; }
    public int KaynakTuru { get; set; }
    public string? HesapKodu { get; set; }
    public string? HesapAdi { get; set; }
    public int HesapId { get; set; }
    public string? Tipi { get; set; }
    public string? Aciklama { get; set; }
    public decimal Borc { get; set; }
    public decimal Alacak { get; set; }
    public string? DovizTuru { get; set; }
    public decimal DovizTutari { get; set; }
    public decimal DovizKuru { get; set; }
    public int? ProjeKoduId { get; set; }
    public int? MasrafMerkeziId { get; set; }
}

public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Line captures reach the projection as projectionCapture.outer.projection. The capture they
    /// hold therefore needs outer set to a capture whose projection is assigned.
    /// </summary>
    private sealed class ProjectionCapture
    {
        public ProjectionCapture outer;

        public DocumentAccountingProjection projection;
    }

    /// <summary>
    /// One detail line with its material's posting account codes.
    /// </summary>
    private sealed class DetailLineAccounts
    {
        /// <summary>
        /// Ids already stored on the line. The ById tests compare a record's Id against these, some
        /// also checking the company.
        /// </summary>
        public int? MuhasebeHesapId, MuhasebeHesapKdvId, MuhasebeHesapTevkifatId, MuhasebeHesapEkVergiId, MuhasebeHesapKKEGId;

        /// <summary>
        /// Codes the line carries. Each code-based test compares MuhasebeHesapPlani.Kod with one of
        /// them through StringEqual.
        /// </summary>
        public string? EkVergiKodu, MuhasebeHesapAlis, MuhasebeHesapAlisKdv, MuhasebeHesapAlisTevkifatli, MuhasebeHesapSatis, MuhasebeHesapSatisIade, MuhasebeHesapSatisKdv, MuhasebeKKEGHesabi, MuhasebeKKEGHesabiKdv;
    }

    private sealed partial class SalesLineCapture
    {
        /// <summary>
        /// detay and projectionCapture must both be set before any test on this capture runs.
        /// </summary>
        public ProjectionCapture projectionCapture;

        public DetailLineAccounts detay;

        /// <summary>
        /// Compares Kodu with ==, so no company filter applies, unlike the account tests.
        /// </summary>
        internal bool IsAdditionalTaxCode(EkVergiKodlari e)
        {
            return e.Kodu == detay.EkVergiKodu;
        }

        /// <summary>
        /// Pattern shared by the code-based account tests: Kod must equal the line's code and
        /// SirketKodu the current company's, both through StringEqual with the column name passed
        /// along.
        /// </summary>
        internal bool IsSalesAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapSatis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Id-based variant: matches the stored MuhasebeHesapKKEGId and still requires the current
        /// company.
        /// </summary>
        internal bool IsKkegAccountById(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapKKEGId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsKkegAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeKKEGHesabi, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class SalesAdditionalTaxCapture
    {
        /// <summary>
        /// ekVergi must be set before IsAdditionalTaxAccount runs; its MuhasebeHesabi is the code
        /// compared with Kod.
        /// </summary>
        public EkVergiKodlari ekVergi;

        public DocumentAccountingProjection.SalesLineCapture salesLine;

        internal bool IsAdditionalTaxAccount(MuhasebeHesapPlani p)
        {
            return salesLine.projectionCapture.outer.projection.StringEqual(p.Kod, ekVergi.MuhasebeHesabi, "Kod") && salesLine.projectionCapture.outer.projection.StringEqual(p.SirketKodu, salesLine.projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }
    }

    /// <summary>
    /// The Id tests here, IsLineAccountById and IsLineVatAccountById, compare only Id with no
    /// SirketKodu check. The code tests add the company check.
    /// </summary>
    private sealed class SalesVatLineCapture
    {
        public DetailLineAccounts detay;

        public DocumentAccountingProjection.ProjectionCapture projectionCapture;

        internal bool IsSalesAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapSatis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsLineAccountById(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }

        internal bool IsSalesVatAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapSatisKdv, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsLineVatAccountById(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapKdvId;
        }
    }

    /// <summary>
    /// Matches a bank account row whose ID equals the POS record's BankaHesapId. visaPoslar must be
    /// set first, and no company filter applies.
    /// </summary>
    private sealed class PosCapture
    {
        public VisaPoslar visaPoslar;

        internal bool IsPosBankAccount(BankaHesaplari b)
        {
            return b.ID == visaPoslar.BankaHesapId;
        }
    }

    /// <summary>
    /// tmh, tmj and tmr apply the same test, Kod against MuhasebeHesapAlis within the company. tmn
    /// and tmo both test Id against MuhasebeHesapTevkifatId within the company.
    /// </summary>
    private sealed class PurchaseLineCapture
    {
        public DetailLineAccounts detay;

        public DocumentAccountingProjection.ProjectionCapture projectionCapture;

        internal bool tmh(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Same shape as tmh but against MuhasebeHesapAlisTevkifatli.
        /// </summary>
        internal bool IsWithholdingPurchaseAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlisTevkifatli, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool tmj(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Id-only match with no company check, like IsLineVatAccountById below.
        /// </summary>
        internal bool IsLineAccountById(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }

        internal bool IsPurchaseVatAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlisKdv, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsLineVatAccountById(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapKdvId;
        }

        internal bool tmn(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool tmo(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Company-filtered by Id, unlike IsLineAccountById, which checks Id alone.
        /// </summary>
        internal bool IsAdditionalTaxAccountById(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapEkVergiId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsAdditionalTaxCode(EkVergiKodlari e)
        {
            return e.Kodu == detay.EkVergiKodu;
        }

        internal bool tmr(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Tests Kod against MuhasebeKKEGHesabiKdv. The two KKEG tests below use the stored id and
        /// MuhasebeKKEGHesabi.
        /// </summary>
        internal bool IsKkegVatAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeKKEGHesabiKdv, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsKkegAccountById(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapKKEGId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsKkegAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeKKEGHesabi, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }
    }

    /// <summary>
    /// Withholding lookup in two steps. The code tests match TevkifatKodlari records by
    /// TevkifatKodu, either with the current company or with a null company column. The account
    /// tests then read account codes from tevkod.
    /// </summary>
    private sealed class PurchaseWithholdingCapture
    {
        /// <summary>
        /// TevkifatKodu must be set before either code test runs.
        /// </summary>
        public string TevkifatKodu;

        public TevkifatKodlari? tevkod;

        public DocumentAccountingProjection.PurchaseLineCapture purchaseLine;

        internal bool IsCompanyWithholdingCode(TevkifatKodlari? tk)
        {
            string tevkifatKodu = TevkifatKodu;
            // The company code is read through purchaseLine, so purchaseLine and its
            // projectionCapture must be set.
            string sirketKodu = purchaseLine.projectionCapture.outer.projection.company.SirketKodu;
            TevkifatKodlari tevkifatKodlari = tk;
            // Kodu is compared with plain ==, while SirketKodu goes through StringEqual.
            return tevkifatKodlari.Kodu == tevkifatKodu && purchaseLine.projectionCapture.outer.projection.StringEqual(tevkifatKodlari.SirketKodu, sirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Same Kodu match as IsCompanyWithholdingCode, but the company column is compared with null instead of the
        /// current company.
        /// </summary>
        internal bool IsWithholdingCodeWithoutCompany(TevkifatKodlari? tk)
        {
            string tevkifatKodu = TevkifatKodu;
            TevkifatKodlari tevkifatKodlari = tk;
            return tevkifatKodlari.Kodu == tevkifatKodu && purchaseLine.projectionCapture.outer.projection.StringEqual(tevkifatKodlari.SirketKodu, null, "SirketKodu");
        }

        /// <summary>
        /// tevkod must be assigned before this and IsWithholdingDeductibleVatAccount run, since both read account codes from it.
        /// </summary>
        internal bool IsWithholdingPayableTaxAccount(MuhasebeHesapPlani p)
        {
            return purchaseLine.projectionCapture.outer.projection.StringEqual(p.Kod, tevkod.TevkifatOdenecekVergiHesabi, "Kod") && purchaseLine.projectionCapture.outer.projection.StringEqual(p.SirketKodu, purchaseLine.projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsWithholdingDeductibleVatAccount(MuhasebeHesapPlani p)
        {
            // Same shape as IsWithholdingPayableTaxAccount but against TevkifatIndKdvHesapKodu.
            return purchaseLine.projectionCapture.outer.projection.StringEqual(p.Kod, tevkod.TevkifatIndKdvHesapKodu, "Kod") && purchaseLine.projectionCapture.outer.projection.StringEqual(p.SirketKodu, purchaseLine.projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class PurchaseAdditionalTaxCapture
    {
        /// <summary>
        /// ekVergi must be set before IsAdditionalTaxAccount runs; the test mirrors
        /// SalesAdditionalTaxCapture but reaches the company through purchaseLine.
        /// </summary>
        public EkVergiKodlari ekVergi;

        public DocumentAccountingProjection.PurchaseLineCapture purchaseLine;

        internal bool IsAdditionalTaxAccount(MuhasebeHesapPlani p)
        {
            return purchaseLine.projectionCapture.outer.projection.StringEqual(p.Kod, ekVergi.MuhasebeHesabi, "Kod") && purchaseLine.projectionCapture.outer.projection.StringEqual(p.SirketKodu, purchaseLine.projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }
    }

    /// <summary>
    /// Holds a subset of PurchaseLineCapture's tests. tnd and tnf both test Kod against
    /// MuhasebeHesapAlis within the company.
    /// </summary>
    private sealed class PurchaseGoodsLineCapture
    {
        public DetailLineAccounts detay;

        public DocumentAccountingProjection.ProjectionCapture projectionCapture;

        internal bool tnd(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsWithholdingPurchaseAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlisTevkifatli, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool tnf(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Id-only match with no company check.
        /// </summary>
        internal bool IsLineAccountById(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }
    }

    /// <summary>
    /// The main return test uses MuhasebeHesapSatisIade, while IsPurchaseAccount tests
    /// MuhasebeHesapAlis. tnl and tnm both test Id against MuhasebeHesapTevkifatId within the
    /// company.
    /// </summary>
    private sealed class SalesReturnLineCapture
    {
        public DetailLineAccounts detay;

        public DocumentAccountingProjection.ProjectionCapture projectionCapture;

        internal bool IsSalesReturnAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapSatisIade, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsLineAccountById(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }

        internal bool IsLineVatAccountById(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapKdvId;
        }

        internal bool tnl(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool tnm(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsAdditionalTaxAccountById(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapEkVergiId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Plain == on Kodu, with no company filter, as in the other additional-tax code tests.
        /// </summary>
        internal bool IsAdditionalTaxCode(EkVergiKodlari e)
        {
            return e.Kodu == detay.EkVergiKodu;
        }

        internal bool IsPurchaseAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsKkegVatAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeKKEGHesabiKdv, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsKkegAccountById(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapKKEGId && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }

        internal bool IsKkegAccount(MuhasebeHesapPlani p)
        {
            return projectionCapture.outer.projection.StringEqual(p.Kod, detay.MuhasebeKKEGHesabi, "Kod") && projectionCapture.outer.projection.StringEqual(p.SirketKodu, projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class SalesReturnVatCapture
    {
        /// <summary>
        /// KdvHesapKodu is held here rather than in DetailLineAccounts. It must be set before
        /// IsVatAccount runs, which matches it within the company reached through salesReturnLine.
        /// </summary>
        public string KdvHesapKodu;

        public DocumentAccountingProjection.SalesReturnLineCapture salesReturnLine;

        internal bool IsVatAccount(MuhasebeHesapPlani p)
        {
            return salesReturnLine.projectionCapture.outer.projection.StringEqual(p.Kod, KdvHesapKodu, "Kod") && salesReturnLine.projectionCapture.outer.projection.StringEqual(p.SirketKodu, salesReturnLine.projectionCapture.outer.projection.company.SirketKodu, "SirketKodu");
        }
    }
}
