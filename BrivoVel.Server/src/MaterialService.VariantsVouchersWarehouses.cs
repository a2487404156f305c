/*
 * Serves a material card's picture, variants, stock vouchers and warehouse parameters for the
 * company that `menu` has selected. Each public entry point first runs a guard, such as demo mode,
 * id checks, customer access or edit rights, and only then opens a company connection. Readers
 * that need a consistent view use a serializable transaction, even when they write nothing.
 * `Demo`, `settings` and `menu` are shared by all of these methods: `menu` supplies the company
 * number, the connections and the active user. The warehouse save checks that the scope token
 * returned by the read still matches before it writes.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    /// <summary>
    /// Returns null in demo mode before any database work and throws for ids of zero or less. `Row`
    /// is awaited with no transaction before the picture read, so anything it throws stops the
    /// read; its result is not used here.
    /// </summary>
    internal async Task<(byte[] Bytes, string Content)?> Picture(int id, CancellationToken ct)
    {
        if (id <= 0)
        {
            throw new ArgumentException("Malzeme kimliği geçersiz.");
        }

        if (Demo)
        {
            return null;
        }

        CustomerAccess access = await Access(ct);
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await Row(connection, null, id, access, false, ct);
        return await new SqlMaterialNavigationReader(settings).Picture(connection, menu.SirketNo, id, ct);
    }

    /// <summary>
    /// Concatenates the variant rows and then the detail rows into one sequence for
    /// `SqlMaterialCreationStore.Version`, so the token reflects both lists; `VariantContext` hands
    /// it to the client as `Version`.
    /// </summary>
    private static string VariantVersion(
        List<Dictionary<string, object?>> rows,
        List<Dictionary<string, object?>> details) =>
        SqlMaterialCreationStore.Version(rows.Concat(details));

    /// <summary>
    /// Clones each source variant onto `target` within the caller's connection and transaction, and
    /// maps each source variant `Id` to the value returned by `Clone`. If two variants share an
    /// `Id`, the later clone replaces the earlier entry. Every variant is checked before it is
    /// cloned, so one that fails stops the loop at that point.
    /// </summary>
    private async Task<Dictionary<int, int>> CopyMaterialVariants(
        SqlConnection connection,
        SqlTransaction transaction,
        int target,
        List<Dictionary<string, object?>> variants,
        CancellationToken ct)
    {
        // Runs before any rows are read or cloned, so if it throws, nothing is written.
        catalog.RelatedSourceRules.Verify();
        SqlMaterialVariantStore rows = new(settings, menu.SirketNo);
        // The details are read once inside the transaction and reused for every variant and every
        // type slot.
        List<Dictionary<string, object?>> details = await rows.Details(connection, transaction, ct);
        Dictionary<int, int> copied = [];
        foreach (Dictionary<string, object?> variant in variants)
        {
            // Slot `type` (0–7) reads the field named `Fields[type]`. A positive id there must
            // match a detail with the same `Id` and a non-null `Turu` equal to `type`. For
            // example, `Fields[2]` = 15 needs a detail with Id 15 and Turu 2; a detail 15 with
            // Turu 3 throws with code 409. A null field counts as 0 and is skipped.
            for (int type = 0; type < 8; type++)
            {
                int detail = Convert.ToInt32(variant[MaterialVariantRules.Fields[type]] ?? 0);
                if (
                    detail > 0
                    && !details.Any(item =>
                        Convert.ToInt32(item["Id"]) == detail
                        && item["Turu"] is not null
                        && Convert.ToInt32(item["Turu"]) == type))
                {
                    throw new CardRuleException("Kopyalanacak varyantın tanımları şirket/tür kapsamıyla uyuşmuyor.", 409);
                }
            }
            // The `VaryandtDetayId` column is checked only for the existence of a detail with that
            // `Id`; its type is not compared.
            int legacy = Convert.ToInt32(variant["VaryandtDetayId"] ?? 0);
            if (
                legacy > 0
                && !details.Any(item => Convert.ToInt32(item["Id"]) == legacy))
            {
                throw new CardRuleException("Eski varyant detayı bu şirket kapsamında bulunmuyor.", 409);
            }
            copied[Convert.ToInt32(variant["Id"])] =
                await rows.Clone(connection, transaction, target, variant, ct);
        }
        return copied;
    }

    /// <summary>
    /// Order matters here: the id check, then demo mode, customer access and edit rights, all
    /// before a connection is opened. The serializable transaction makes the material, the variants
    /// and the details one consistent read. It is committed after the result is built, without any
    /// writes.
    /// </summary>
    internal async Task<object> VariantContext(int id, CancellationToken ct)
    {
        if (id <= 0)
        {
            throw new ArgumentException("Malzeme seçin.");
        }
        if (Demo)
        {
            throw new CardRuleException("Örnek ortamda varyant yazımı kapalıdır.", 409);
        }
        CustomerAccess access = await Access(ct);
        if (!await CanEdit(ct))
        {
            throw new ErpAccessDeniedException();
        }
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // `Row` is called with the transaction and `true`; its row feeds the fingerprint below.
        Dictionary<string, object?> material = await Row(connection, transaction, id, access, true, ct);
        SqlMaterialVariantStore rows = new(settings, menu.SirketNo);
        List<Dictionary<string, object?>> variants =
            await rows.Read(connection, transaction, id, ct);
        List<Dictionary<string, object?>> details =
            await rows.Details(connection, transaction, ct);
        // The result combines the scope token, a fingerprint of the material's string values, the
        // variant version, the labels and the filtered details. The client gets what it needs to
        // detect later changes.
        object result = new
        {
            Id = id,
            Scope = ScopeToken(),
            Fingerprint = MaterialCardRules.Fingerprint(Strings(material)),
            Version = VariantVersion(variants, details),
            MaterialVariantRules.Labels,
            Details = details
                .Where(item => item["Turu"] is not null
                    && Convert.ToInt32(item["Turu"]) is >= 0 and <= 7)
                .Select(item => new
                {
                    Id = Convert.ToInt32(item["Id"]),
                    Type = Convert.ToInt32(item["Turu"]),
                    Value = Convert.ToString(item["Deger"]),
                    Description = Convert.ToString(item["Aciklama"])
                })
                .ToArray()
        };
        await transaction.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Reads without a transaction. `ToDictionary` throws if two detail rows share an `Id`.
    /// </summary>
    private async Task<object> VariantList(
        SqlConnection connection,
        int id,
        int page,
        CancellationToken ct)
    {
        SqlMaterialVariantStore rows =
            new(settings, menu.SirketNo);
        List<Dictionary<string, object?>> variants =
            await rows.Read(connection, null, id, ct);
        List<Dictionary<string, object?>> ordered =
            await rows.Details(connection, null, ct);
        Dictionary<int, Dictionary<string, object?>> details =
            ordered.ToDictionary(item => Convert.ToInt32(item["Id"]));
        List<MaterialColumn> columns = new();
        // A column is added for a variant type only if at least one variant holds a positive id in
        // that type's field. The `Barkod` column is always appended last.
        for (int type = 0; type < 8; type++)
        {
            if (variants.Any(item => Convert.ToInt32(item[MaterialVariantRules.Fields[type]] ?? 0) > 0))
            {
                columns.Add(new(MaterialVariantRules.Fields[type], MaterialVariantRules.Labels[type], 160, true, "text", false));
            }
        }
        columns.Add(new("Barkod", "Barkod", 200, true, "text", false));
        // Fixed page size of 100: page 2 skips 100 rows and returns rows 101–200. Page 1 or lower
        // skips nothing, because `Skip` treats a negative count as zero. `Total` still counts all
        // variants.
        object[] rowsData = variants.Skip((page - 1) * 100).Take(100).Select(row =>
        {
            Dictionary<string, object?> values = new()
            {
                ["id"] = row["Id"],
                ["Barkod"] = row["Barkod"]
            };
            // All eight fields go into every row, even those without a column. Each is shown as
            // the matching detail's `Aciklama`; an id that is zero, null or not found in `details`
            // becomes null.
            foreach (string field in MaterialVariantRules.Fields)
            {
                int value = Convert.ToInt32(row[field] ?? 0);
                values[field] = value > 0 && details.TryGetValue(value, out Dictionary<string, object?>? item)
                    ? item["Aciklama"]
                    : null;
            }
            return values;
        }).ToArray();
        return new
        {
            Ok = true,
            Modal = "Varyant Tanımları",
            Rows = rowsData,
            Total = variants.Count,
            Columns = columns,
            Page = page,
            PageSize = 100,
            CanEdit = await CanEdit(ct)
        };
    }

    /// <summary>
    /// Loads the menu, then requires an active user, the right to use the company and customer
    /// access for that user. It then reads the user's flag from the system database's
    /// `Kullanicilar` table, and anything other than exactly one row is denied.
    /// </summary>
    private async Task<(CustomerAccess Access, bool FinancialHidden)> VoucherAccess(
        CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici
            ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(
            user,
            menu.SirketNo,
            ct))
        {
            throw new ErpAccessDeniedException();
        }
        CustomerAccess access =
            await identities.CustomersAsync(user, menu.SirketNo, ct, "1-2-1");
        using SqlConnection connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        List<Dictionary<string, object?>> rows = await SqlRowReader.Read(
            connection,
            null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali"
                + " FROM dbo.Kullanicilar WHERE ID=@user",
            settings.CommandTimeoutSeconds,
            ct,
            ("@user", user.Id));
        if (rows.Count != 1)
        {
            throw new ErpAccessDeniedException();
        }
        // The financial fields are hidden only for non-admin users whose column holds a boolean
        // `true`. A missing key, DBNull or any other value yields `false`.
        return (
            access,
            !user.Admin
                && rows[0].GetValueOrDefault(
                    "DigerYetkiFiyatTutarsalAlanlarKapali")
                    is bool hidden
                && hidden);
    }

    /// <summary>
    /// In demo mode the query is still validated (second argument `false`), and the method returns
    /// an empty page with zero totals, viewing allowed and financial fields hidden. Otherwise the
    /// hide flag from `VoucherAccess` is passed on to the store's `List`.
    /// </summary>
    internal async Task<object> Vouchers(
        MaterialVoucherQuery query,
        CancellationToken ct)
    {
        if (Demo)
        {
            MaterialVoucherReadStore.Validate(query, false);
            return new
            {
                Rows = Array.Empty<object>(),
                Total = 0,
                OutputTotal = 0m,
                CanView = true,
                FinancialHidden = true
            };
        }
        (CustomerAccess access, bool hideFinancial) =
            await VoucherAccess(ct);
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new MaterialVoucherReadStore(
                connection,
                menu.SirketNo,
                access,
                settings.CommandTimeoutSeconds,
                hideFinancial)
            .List(query, ct);
    }

    /// <summary>
    /// Demo mode throws with code 404 instead of returning data. Otherwise it follows the same
    /// access path as `Vouchers` and delegates to the store's `Open`.
    /// </summary>
    internal async Task<object> VoucherOpen(
        int id,
        CancellationToken ct)
    {
        if (Demo)
        {
            throw new CardRuleException(
                "Örnek ortamda kayıtlı malzeme fişi bulunmuyor.",
                404);
        }
        (CustomerAccess access, bool hideFinancial) =
            await VoucherAccess(ct);
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new MaterialVoucherReadStore(
                connection,
                menu.SirketNo,
                access,
                settings.CommandTimeoutSeconds,
                hideFinancial)
            .Open(id, ct);
    }

    /// <summary>
    /// `material` is -1 for company-wide mode or a positive material id. Zero and values below -1
    /// fail with code 400. The two modes pass different access strings to `CustomersAsync`. Only a
    /// positive id also requires edit rights on the related key "warehouses".
    /// </summary>
    private async Task<CustomerAccess> WarehouseParametersAccess(
        int material,
        CancellationToken ct)
    {
        if (material is < -1 or 0)
        {
            throw new CardRuleException("Malzeme modu geçersiz.", 400);
        }
        if (Demo)
        {
            throw new CardRuleException("Ambar parametreleri gerçek şirket bağlantısı gerektirir.", 409);
        }
        await menu.YukleAsync(ct);
        CustomerAccess access = await identities
            .CustomersAsync(
                menu.AktifKullanici,
                menu.SirketNo,
                ct,
                material < 0 ? "1-2-5" : "1-1-1");
        if (material > 0 && !await CanEditRelated("warehouses", ct))
        {
            throw new ErpAccessDeniedException();
        }
        return access;
    }

    /// <summary>
    /// The snapshot is read inside a serializable transaction, which is committed with no writes.
    /// `Scope` is returned alongside it so that `SaveWarehouseParameters` can compare it with the
    /// scope current at save time.
    /// </summary>
    internal async Task<object> WarehouseParameters(
        int material,
        CancellationToken ct)
    {
        CustomerAccess access = await WarehouseParametersAccess(material, ct);
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlTransaction transaction = (SqlTransaction)
            await connection.BeginTransactionAsync(
                IsolationLevel.Serializable,
                ct);
        MaterialWarehouseParameterSnapshot snapshot =
            await new SqlMaterialWarehouseParameterStore(
                    settings,
                    menu.SirketNo)
                .Snapshot(
                    connection,
                    transaction,
                    access,
                    material,
                    ct);
        await transaction.CommitAsync(ct);
        return new
        {
            snapshot.Items,
            snapshot.Version,
            snapshot.Count,
            Scope = ScopeToken(),
            snapshot.Name,
            CompanyKod = menu.SirketNo,
            MaterialWarehouseParameters.Behaviors
        };
    }

    /// <summary>
    /// The access checks run again on save. A scope token that differs from the current
    /// `ScopeToken()` fails with code 409 before any connection is opened.
    /// </summary>
    internal async Task<object> SaveWarehouseParameters(
        int material,
        MaterialWarehouseParameterSave input,
        CancellationToken ct)
    {
        CustomerAccess access =
            await WarehouseParametersAccess(material, ct);
        if (input.Scope != ScopeToken())
        {
            throw new CardRuleException(
                "Şirket veya kullanıcı değişti. Formu yeniden açın.",
                409);
        }
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlTransaction transaction = (SqlTransaction)
            await connection.BeginTransactionAsync(
                IsolationLevel.Serializable,
                ct);
        // `Apply` and the log insert share one transaction. If either throws before the commit,
        // the `using` disposes the uncommitted transaction and both are rolled back.
        await new SqlMaterialWarehouseParameterStore(
                settings,
                menu.SirketNo)
            .Apply(connection, transaction, access, material, input, ct);
        ErpIdentity user = menu.AktifKullanici!;
        // The log row records company-wide mode as `ProgramNo` 5 and a single material as 0.
        // `KayitId` keeps `material` as given, so it is -1 in company-wide mode. The details text
        // counts `input.Items.Length`.
        await SqlRecordWriter.Write(
            connection,
            transaction,
            "Log",
            "ID",
            0,
            new Dictionary<string, object?>
            {
                ["Tarih"] = DateTime.Now,
                ["Header"] =
                    "Web App · Malzeme ambar parametrelerini değiştirdi",
                ["Details"] =
                    $"Web App · {(material < 0 ? "Şirketin yetkili tüm malzemeleri" : "Malzeme ID: " + material)} · Ambar sayısı: {input.Items.Length}",
                ["KullaniciId"] = user.Id,
                ["KullaniciAdiSoyadi"] =
                    $"{user.DisplayName} · Web App",
                ["ModuleNo"] = 1,
                ["ProgramNo"] = material < 0 ? 5 : 0,
                ["KayitId"] = material,
                ["SirketKodu"] = menu.SirketNo,
                ["Ekleme"] = false,
                ["Degistirme"] = true,
                ["Silme"] = false
            },
            settings.CommandTimeoutSeconds,
            ct);
        await transaction.CommitAsync(ct);
        return new
        {
            Ok = true
        };
    }

    /// <summary>
    /// Ten field names, kept in this fixed order.
    /// </summary>
    private static readonly string[] BarcodeGuideFields =
    [
        "Barkod",
        "MalzemeKodu",
        "MalzemeAdi",
        "Kategori",
        "KdvOrani",
        "BirimSira",
        "MalzemeBirim",
        "Fiyat",
        "ID",
        "KdvliFiyat"
    ];

    /// <summary>
    /// Maps lowercase, hyphenated keys to a table name and a display title, 16 entries in all.
    /// Lookups use the default ordinal comparer, so keys must match case exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Table, string Title)> RelatedTables =
        new Dictionary<string, (string Table, string Title)>
        {
            ["barcodes"] = ("MalzemeBarkodlari", "Barkodlar"),
            ["prices"] = ("Fiyatlar", "Fiyatlar"),
            ["properties"] = ("MalzemeOzellik", "Özellikler"),
            ["warehouses"] = ("MalzemeAmbarParametreleri", "Ambar Parametreleri"),
            ["documents"] = ("MalzemeDokumanBelge", "Döküman Ve Belgeler"),
            ["components"] = ("MalzemeBilesenBaglantiMiktar", "Bileşenleri"),
            ["variants"] = ("MalzemeVaryantTablosu", "Varyant Tanımları"),
            ["customer-codes"] = ("MalzemeMusteriKodu", "Müşteri / Firma Kodları"),
            ["recipe"] = ("MalzemeBasitRecete", "Reçete"),
            ["operations"] = ("MalzemeBasitOperasyon", "Operasyon"),
            ["packages"] = ("MalzemeKarmaKoliDetaylari", "Karma Koli Detayları"),
            ["alternative-codes"] = ("MalzemeAlternatifKodlari", "Alternatif Kodlar"),
            ["suppliers"] = ("MalzemeTedarikciListesi", "Tedarikçi Listesi"),
            ["accessories"] = ("MalzemeAksesuarSarfEkMalzemeler", "Aksesuar Ve Sarflar"),
            ["quick-restaurant"] = ("RestaurantHizliSatisButonlari", "Restaurant Hızlı Satış Düğmesi"),
            ["quick-market"] = ("MarketHizliSatisButonlari", "Market Hızlı Satış Düğmesi")
        };

    /// <summary>
    /// Bundles the version and scope strings with the barcode rows, the main record's id and
    /// whether a main record exists.
    /// </summary>
    private sealed record CentralSnapshot(
        string Version,
        string Scope,
        string MainVersion,
        string BarcodeVersion,
        List<Dictionary<string, object?>> Barcodes,
        int MainId,
        bool HasMain);

    internal sealed partial record Column
    {
    }
}
