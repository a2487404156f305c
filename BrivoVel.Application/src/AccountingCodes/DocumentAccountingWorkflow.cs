using System;
namespace BrivoVel.Application.AccountingCodes;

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
/// Id is always the row's Id unchanged. Fields has one entry, except for the two-column cases
/// (Customer KalemTuru 2 and card spend KalemTuru 2).
/// </summary>
public sealed record DocumentAccountingTarget(string Table, string Key, int Id, string[] Fields);

public static class DocumentAccountingBindings
{
    /// <summary>
    /// Returns null whenever no single known place holds the row's account: a non-positive Id, an
    /// unknown KalemTuru or KaynakTuru, or a rounding line.
    /// </summary>
    public static DocumentAccountingTarget? Resolve(
        DocumentAccountingKind kind,
        DocumentAccountingRow row)
    {
        // A non-positive Id has no source row to point at, so every kind returns null here before
        // any table is picked.
        if (row.Id <= 0) return null;

        if (kind == DocumentAccountingKind.Invoice)
            return ResolveDocument(row);

        if (kind == DocumentAccountingKind.CompanyCard)
            return ResolveCompany(row);

        // Each kind accepts only its own KalemTuru range (Cash 0–5, Bank 0–6, Customer 0–2, Cheque
        // 0–4), and anything outside that range gives null. Example: Bank with KalemTuru 4 goes to
        // MuhasebeHesapId, 6 to MuhasebeHesapId3, and 5 to MuhasebeHesapId2. Customer KalemTuru 2
        // is the only two-column case here: IslemFisiMuhasebeHesapId, then MuhasebeHesapId.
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
        // Null covers both an out-of-range KalemTuru and any kind not listed above, so the table
        // switch below only ever sees Cash, Bank, Customer or Cheque.
        if (fields == null) return null;

        // Given the return above, only Cheque reaches the default arm.
        string table = kind switch
        {
            DocumentAccountingKind.Cash => "KasaFisleri",
            DocumentAccountingKind.Bank => "BankaHareketleri",
            DocumentAccountingKind.Customer => "CariHareketleri",
            _ => "CekSenetHareketleri"
        };
        // Key column names differ in case per table: CekSenetHareketleri uses "Id" and the others
        // use "ID".
        string key = kind == DocumentAccountingKind.Cheque ? "Id" : "ID";
        return new DocumentAccountingTarget(table, key, row.Id, fields);
    }

    private static DocumentAccountingTarget? ResolveDocument(DocumentAccountingRow row)
    {
        // KalemTuru 7 and lines whose Tipi starts with "Yuvarlama" (ordinal, case-sensitive) map
        // to no column. A null Tipi does not exclude the row; it falls through to the KalemTuru
        // switch.
        if (row.KalemTuru == 7 || row.Tipi?.StartsWith("Yuvarlama", StringComparison.Ordinal) == true)
            return null;

        // KalemTuru 3 and 4 point at the header table Belgeler keyed by BelgeId, so for them
        // row.Id is used as a BelgeId value. Values 0–2, 5 and 6 point at BelgeDetaylari by ID.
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
    /// KaynakTuru 0 maps to CariHareketleri by ID and 1 to KrediKartHarcama by HarcamaId. Any other
    /// value gives null.
    /// </summary>
    private static DocumentAccountingTarget? ResolveCompany(DocumentAccountingRow row)
    {
        if (row.KaynakTuru == 0)
        {
            // Only KalemTuru 0 and 1 pass here, whereas the Customer kind also accepts 2.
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
            // Only KalemTuru 0 and 2 pass; 1 gives null.
            string? field = row.KalemTuru switch
            {
                0 => "MuhasebeHesapId", 2 => "IslemFisiMuhasebeHesapId", _ => null
            };
            // Field only decides whether the row passes, because the columns are chosen again
            // below. KalemTuru 2 writes IslemFisiMuhasebeHesapId and MuhasebeHesapId2, not
            // MuhasebeHesapId as the Customer kind does.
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
/// Id must be positive to resolve. KalemTuru and KaynakTuru are read only as the codes handled in
/// DocumentAccountingBindings.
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
    private sealed class aqx
    {
        public aqx thk;

        public DocumentAccountingProjection tfx;
    }

    /// <summary>
    /// One detail line with its material's posting account codes.
    /// </summary>
    private sealed class da
    {
        public int? MuhasebeHesapId, MuhasebeHesapKdvId, MuhasebeHesapTevkifatId, MuhasebeHesapEkVergiId, MuhasebeHesapKKEGId;

        public string? EkVergiKodu, MuhasebeHesapAlis, MuhasebeHesapAlisKdv, MuhasebeHesapAlisTevkifatli, MuhasebeHesapSatis, MuhasebeHesapSatisIade, MuhasebeHesapSatisKdv, MuhasebeKKEGHesabi, MuhasebeKKEGHesabiKdv;
    }

    private sealed partial class aro
    {
        public aqx tln;

        public da detay;

        /// <summary>
        /// EkVergiKodlari is matched on Kodu alone, with no company condition.
        /// </summary>
        internal bool tlu(EkVergiKodlari e)
        {
            return e.Kodu == detay.EkVergiKodu;
        }

        internal bool tlv(MuhasebeHesapPlani p)
        {
            // Account-plan lookups by Kod also require SirketKodu to equal the current company's,
            // so the same Kod in another company's plan never matches.
            return tln.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapSatis, "Kod") && tln.thk.tfx.StringEqual(p.SirketKodu, tln.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tlw(MuhasebeHesapPlani p)
        {
            // Matches by stored Id but is still limited to the current company.
            return p.Id == detay.MuhasebeHesapKKEGId && tln.thk.tfx.StringEqual(p.SirketKodu, tln.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tlx(MuhasebeHesapPlani p)
        {
            return tln.thk.tfx.StringEqual(p.Kod, detay.MuhasebeKKEGHesabi, "Kod") && tln.thk.tfx.StringEqual(p.SirketKodu, tln.thk.tfx.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class arp
    {
        public EkVergiKodlari ekVergi;

        public DocumentAccountingProjection.aro tly;

        internal bool tlz(MuhasebeHesapPlani p)
        {
            // ekVergi must be assigned before this runs, since its MuhasebeHesabi is read here.
            return tly.tln.thk.tfx.StringEqual(p.Kod, ekVergi.MuhasebeHesabi, "Kod") && tly.tln.thk.tfx.StringEqual(p.SirketKodu, tly.tln.thk.tfx.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class arq
    {
        public da detay;

        public DocumentAccountingProjection.aqx tma;

        internal bool tmb(MuhasebeHesapPlani p)
        {
            return tma.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapSatis, "Kod") && tma.thk.tfx.StringEqual(p.SirketKodu, tma.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Matches by Id alone with no SirketKodu condition, unlike the Kod-based lookups in this
        /// class.
        /// </summary>
        internal bool tmc(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }

        internal bool tmd(MuhasebeHesapPlani p)
        {
            return tma.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapSatisKdv, "Kod") && tma.thk.tfx.StringEqual(p.SirketKodu, tma.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tme(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapKdvId;
        }
    }

    private sealed class arr
    {
        public VisaPoslar visaPoslar;

        /// <summary>
        /// Picks the bank account that the POS record names through BankaHesapId.
        /// </summary>
        internal bool tmf(BankaHesaplari b)
        {
            return b.ID == visaPoslar.BankaHesapId;
        }
    }

    private sealed class ars
    {
        public da detay;

        public DocumentAccountingProjection.aqx tmg;

        internal bool tmh(MuhasebeHesapPlani p)
        {
            return tmg.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmi(MuhasebeHesapPlani p)
        {
            return tmg.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlisTevkifatli, "Kod") && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmj(MuhasebeHesapPlani p)
        {
            return tmg.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmk(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }

        internal bool tml(MuhasebeHesapPlani p)
        {
            return tmg.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlisKdv, "Kod") && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmm(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapKdvId;
        }

        internal bool tmn(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmo(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmp(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapEkVergiId && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmq(EkVergiKodlari e)
        {
            return e.Kodu == detay.EkVergiKodu;
        }

        internal bool tmr(MuhasebeHesapPlani p)
        {
            return tmg.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tms(MuhasebeHesapPlani p)
        {
            return tmg.thk.tfx.StringEqual(p.Kod, detay.MuhasebeKKEGHesabiKdv, "Kod") && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmt(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapKKEGId && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmu(MuhasebeHesapPlani p)
        {
            return tmg.thk.tfx.StringEqual(p.Kod, detay.MuhasebeKKEGHesabi, "Kod") && tmg.thk.tfx.StringEqual(p.SirketKodu, tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class art
    {
        public string TevkifatKodu;

        public TevkifatKodlari? tevkod;

        public DocumentAccountingProjection.ars tmv;

        /// <summary>
        /// Matches the withholding code on Kodu for the current company only.
        /// </summary>
        internal bool tmw(TevkifatKodlari? tk)
        {
            string tevkifatKodu = TevkifatKodu;
            string sirketKodu = tmv.tmg.thk.tfx.company.SirketKodu;
            TevkifatKodlari tevkifatKodlari = tk;
            return tevkifatKodlari.Kodu == tevkifatKodu && tmv.tmg.thk.tfx.StringEqual(tevkifatKodlari.SirketKodu, sirketKodu, "SirketKodu");
        }

        /// <summary>
        /// Same Kodu match as tmw, but the company column is compared with null instead of the
        /// current company.
        /// </summary>
        internal bool tmx(TevkifatKodlari? tk)
        {
            string tevkifatKodu = TevkifatKodu;
            TevkifatKodlari tevkifatKodlari = tk;
            return tevkifatKodlari.Kodu == tevkifatKodu && tmv.tmg.thk.tfx.StringEqual(tevkifatKodlari.SirketKodu, null, "SirketKodu");
        }

        /// <summary>
        /// tevkod must be assigned before this and tmz run, since both read account codes from it.
        /// </summary>
        internal bool tmy(MuhasebeHesapPlani p)
        {
            return tmv.tmg.thk.tfx.StringEqual(p.Kod, tevkod.TevkifatOdenecekVergiHesabi, "Kod") && tmv.tmg.thk.tfx.StringEqual(p.SirketKodu, tmv.tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tmz(MuhasebeHesapPlani p)
        {
            return tmv.tmg.thk.tfx.StringEqual(p.Kod, tevkod.TevkifatIndKdvHesapKodu, "Kod") && tmv.tmg.thk.tfx.StringEqual(p.SirketKodu, tmv.tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class aru
    {
        public EkVergiKodlari ekVergi;

        public DocumentAccountingProjection.ars tna;

        internal bool tnb(MuhasebeHesapPlani p)
        {
            return tna.tmg.thk.tfx.StringEqual(p.Kod, ekVergi.MuhasebeHesabi, "Kod") && tna.tmg.thk.tfx.StringEqual(p.SirketKodu, tna.tmg.thk.tfx.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class arv
    {
        public da detay;

        public DocumentAccountingProjection.aqx tnc;

        internal bool tnd(MuhasebeHesapPlani p)
        {
            return tnc.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && tnc.thk.tfx.StringEqual(p.SirketKodu, tnc.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tne(MuhasebeHesapPlani p)
        {
            return tnc.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlisTevkifatli, "Kod") && tnc.thk.tfx.StringEqual(p.SirketKodu, tnc.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tnf(MuhasebeHesapPlani p)
        {
            return tnc.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && tnc.thk.tfx.StringEqual(p.SirketKodu, tnc.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tng(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }
    }

    private sealed class arw
    {
        public da detay;

        public DocumentAccountingProjection.aqx tnh;

        internal bool tni(MuhasebeHesapPlani p)
        {
            return tnh.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapSatisIade, "Kod") && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tnj(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapId;
        }

        internal bool tnk(MuhasebeHesapPlani d)
        {
            return d.Id == detay.MuhasebeHesapKdvId;
        }

        internal bool tnl(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tnm(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapTevkifatId && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tnn(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapEkVergiId && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tno(EkVergiKodlari e)
        {
            return e.Kodu == detay.EkVergiKodu;
        }

        internal bool tnp(MuhasebeHesapPlani p)
        {
            return tnh.thk.tfx.StringEqual(p.Kod, detay.MuhasebeHesapAlis, "Kod") && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tnq(MuhasebeHesapPlani p)
        {
            return tnh.thk.tfx.StringEqual(p.Kod, detay.MuhasebeKKEGHesabiKdv, "Kod") && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tnr(MuhasebeHesapPlani p)
        {
            return p.Id == detay.MuhasebeHesapKKEGId && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }

        internal bool tns(MuhasebeHesapPlani p)
        {
            return tnh.thk.tfx.StringEqual(p.Kod, detay.MuhasebeKKEGHesabi, "Kod") && tnh.thk.tfx.StringEqual(p.SirketKodu, tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }
    }

    private sealed class arx
    {
        public string KdvHesapKodu;

        public DocumentAccountingProjection.arw tnt;

        /// <summary>
        /// KdvHesapKodu must be set before use, and the match is limited to the current company.
        /// </summary>
        internal bool tnu(MuhasebeHesapPlani p)
        {
            return tnt.tnh.thk.tfx.StringEqual(p.Kod, KdvHesapKodu, "Kod") && tnt.tnh.thk.tfx.StringEqual(p.SirketKodu, tnt.tnh.thk.tfx.company.SirketKodu, "SirketKodu");
        }
    }
}
