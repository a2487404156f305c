/*
 * Lists, for each row element name, which child elements a MELRATOR payload carries and in what
 * order, along with a kind that sets the default for an absent value. MelratorClient.Payload reads
 * this table for every row it serializes.
 */
using System.Collections.Generic;

namespace BrivoVel.Server;

/// <summary>
/// Operation is the SOAP operation that is called, ListName is the root element and ItemType is
/// each row's element. ItemType must be a key of MelratorPayloadSchema.Fields, or building the payload
/// throws KeyNotFoundException.
/// </summary>
internal sealed record MelratorBatch(
    string Operation,
    string ListName,
    string ItemType,
    List<Dictionary<string, object>> Rows,
    string Label);

internal static class MelratorPayloadSchema
{
    /// <summary>
    /// Keys must match MelratorBatch.ItemType exactly, case included, because the dictionary uses
    /// the default string comparer. Array order is the element order inside each row, and a name
    /// may repeat across types, as STOK_KODU and KDV_ORAN do.
    /// </summary>
    internal static readonly Dictionary<string, Field[]> Fields = new() {
        ["CariTanim_VM"] = new[] {
            new Field("CARI_KODU", "text"),
            new Field("CARI_ISIM", "text"),
            new Field("CARI_IL", "text"),
            new Field("CARI_ILCE", "text"),
        },
        ["StokTanim_VM"] = new[] {
            new Field("STOK_KODU", "text"),
            new Field("STOK_ISIM", "text"),
            new Field("BIRIM_1", "text"),
            new Field("BIRIM_2", "text"),
            new Field("BIRIM_3", "text"),
            new Field("KDV_ORAN", "decimal"),
            new Field("PAY_1", "decimal"),
            new Field("PAY_2", "decimal"),
            new Field("PAYDA_1", "decimal"),
            new Field("PAYDA_2", "decimal"),
        },
        ["DepoTanim_VM"] = new[] {
            new Field("DEPO_KODU", "text"),
            new Field("DEPO_ISIM", "text"),
        },
        ["PlasiyerTanim_VM"] = new[] {
            new Field("PLASIYER_KODU", "text"),
            new Field("PLASIYER_ISIM", "text"),
        },
        ["StokBakiyeTanim_VM"] = new[] {
            new Field("STOK_KODU", "text"),
            new Field("STOK_ISIM", "text"),
            new Field("DEPO_KODU", "text"),
            new Field("BIRIM", "text"),
            new Field("BAKIYE", "decimal"),
        },
        ["FaturaDetayTanim_VM"] = new[] {
            new Field("BELGE_NO", "text"),
            new Field("CARI_KODU", "text"),
            new Field("TARIH", "date"),
            new Field("HAREKET_TURU", "text"),
            new Field("ISLEM_TUR", "text"),
            new Field("PLASIYER_KODU", "text"),
            new Field("STOK_KODU", "text"),
            new Field("BIRIM", "text"),
            new Field("DEPO_KODU", "text"),
            new Field("CEVRIM_DEGERI", "decimal"),
            new Field("MIKTAR", "decimal"),
            new Field("BRUT_FIYAT", "decimal"),
            new Field("NET_FIYAT", "decimal"),
            new Field("ISK1_TUTAR", "decimal"),
            new Field("ISK2_TUTAR", "decimal"),
            new Field("ISK3_TUTAR", "decimal"),
            new Field("ISK4_TUTAR", "decimal"),
            new Field("ISK5_TUTAR", "decimal"),
            new Field("ISK6_TUTAR", "decimal"),
            new Field("ISK1_YUZDE", "decimal"),
            new Field("ISK2_YUZDE", "decimal"),
            new Field("ISK3_YUZDE", "decimal"),
            new Field("ISK4_YUZDE", "decimal"),
            new Field("ISK5_YUZDE", "decimal"),
            new Field("ISK6_YUZDE", "decimal"),
            new Field("KDV_ORAN", "decimal"),
        },
    };

    /// <summary>
    /// Kind is compared as a plain string: "decimal" defaults to 0 and "date" to DateTime.MinValue.
    /// Any other kind, "text" included, is omitted when the row lacks a value.
    /// </summary>
    internal sealed record Field(string Name, string Kind);
}

internal sealed record MelratorCredentials(string UserName, string Password)
{
    /// <summary>
    /// Replaces the record's default text, which would list UserName and Password, with a fixed
    /// label. Interpolating or logging these credentials then prints only that label.
    /// </summary>
    public override string ToString() => "Açılım MELRATOR bağlantısı";
}
