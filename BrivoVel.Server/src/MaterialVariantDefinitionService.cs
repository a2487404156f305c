/*
 * Handles listing, opening, saving and deleting material variant definitions. Each operation is
 * gated by permissions on program "1-1-10" and on the empty program code, checked through Can. In
 * demo mode only "Oku" is granted and writes are refused. Scope fingerprints the user, company id
 * and company code. List and Open return it, and Save and Delete must send it back unchanged, so a
 * request made after the user or company changed is rejected with 409.
 */
using BrivoVel.Contracts;
using BrivoVel.Application;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Server;

internal sealed class MaterialVariantDefinitionService(FormMenu menu,
    ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    private bool Demo => settings.Configured == false || config.GetValue<bool>("Platform:ForceDemo");

    private async Task<bool> Can(string program, string operation, CancellationToken ct)
    {
        // In demo mode this answers without loading the menu, so List still works and returns an
        // empty, read-only result.
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Company access is checked on every call, before the operation permission itself.
        if (await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) == false)
            throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(user, operation, ct, program);
    }

    private async Task Demand(string program, string operation, CancellationToken ct)
    {
        if (await Can(program, operation, ct) == false) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Recomputed on each read and dereferences AktifKullanici, so it is only read after the menu
    /// has been loaded by a non-demo Demand.
    /// </summary>
    private string Scope => MaterialCardRules.Fingerprint(new Dictionary<string, string>
    {
        ["user"] = menu.AktifKullanici!.Id.ToString(),
        ["company"] = menu.AktifSirket.Id.ToString(),
        ["code"] = menu.SirketNo
    });

    /// <summary>
    /// A new store is built on every read of this property.
    /// </summary>
    private MaterialVariantDefinitionStore Store => new(menu, settings);

    private void Check(string? scope)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda varyant tanımı kaydı kapalıdır.", 409);
        if (scope != Scope)
            throw new CardRuleException("Kullanıcı veya şirket değişti. Varyant tanımını yeniden açın.", 409);
    }

    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("1-1-10", "Oku", ct);
        var rows = Demo ? new List<object>() : await Store.List(ct);
        return new
        {
            Title = "Malzeme Varyantları",
            Types = MaterialVariantDefinitionRules.Types,
            Items = rows,
            Scope = Demo ? "demo" : Scope,
            ReadOnly = Demo,
            Permissions = new
            {
                Ekle = !Demo && await Can("1-1-10", "Ekle", ct) && await Can("", "Oku", ct) && await Can("", "Ekle", ct),
                Duzenle = !Demo && await Can("1-1-10", "Duzenle", ct) && await Can("", "Oku", ct),
                Cikar = !Demo && menu.AktifKullanici!.Admin
                    && await Can("1-1-10", "Cikar", ct)
            }
        };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // Id 0 means a new definition and is served from a blank snapshot; negative ids are
        // rejected before any permission check.
        if (id < 0) throw new CardRuleException("Varyant kimliği geçersiz.", 400);
        await Demand("1-1-10", "Oku", ct);
        await Demand("1-1-10", id == 0 ? "Ekle" : "Duzenle", ct);
        await Demand("", "Oku", ct);
        if (Demo) throw new CardRuleException("Örnek ortamda varyant düzenleme kapalıdır.", 409);
        var snapshot = id == 0
            ? new MaterialVariantDefinitionSnapshot(
                new Dictionary<string, object?>
                {
                    ["Id"] = 0, ["Kodu"] = "", ["Aciklama"] = "", ["Turu"] = 0
                },
                new List<Dictionary<string, object?>>(), "")
            : await Store.Open(id, ct);
        return new
        {
            snapshot,
            Scope,
            Types = MaterialVariantDefinitionRules.Types,
            Permissions = new
            {
                Ekle = await Can("", "Ekle", ct),
                Cikar = await Can("", "Cikar", ct)
            }
        };
    }

    internal async Task<object> Save(MaterialVariantDefinitionSave input, CancellationToken ct)
    {
        // Null details or null elements are rejected here, because the projection of d.Id below
        // would otherwise throw.
        if (input.Details == null || input.Details.Any(d => d == null))
            throw new CardRuleException("Varyant detayları geçersiz.", 400);
        // Validation runs before the permission checks, so malformed input returns 400 even for
        // users without rights.
        MaterialVariantDefinitionRules.Validate(input.Id, input.Type, input.Code, input.Description,
            input.Details.Select(d => d.Id));
        await Demand("1-1-10", "Oku", ct);
        await Demand("1-1-10", input.Id == 0 ? "Ekle" : "Duzenle", ct);
        await Demand("", "Oku", ct);
        // "Ekle" on the empty program is demanded for edits as well as for new records.
        await Demand("", "Ekle", ct);
        // The scope is compared only after the permissions pass.
        Check(input.Scope);
        return new { Id = await Store.Save(input, ct) };
    }

    internal async Task<object> Delete(MaterialVariantDefinitionDelete input, CancellationToken ct)
    {
        // Üst kayıt silmek ve saklanmış ayrı detay satırı silmek farklı güç ister.
        await Demand("1-1-10", "Oku", ct);
        // For example, DetailId 5 takes the detail path, needing "Duzenle" on the parent; DetailId
        // 0 or -1 takes the header path, needing "Cikar" plus admin.
        if (input.DetailId > 0)
        {
            await Demand("1-1-10", "Duzenle", ct);
            await Demand("", "Oku", ct);
            await Demand("", "Cikar", ct);
        }
        else
        {
            await Demand("1-1-10", "Cikar", ct);
            if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException();
        }
        Check(input.Scope);
        // This range check comes after the permission and scope checks, so a negative DetailId
        // first passes through the header path before returning 400.
        if (input.Id <= 0 || input.DetailId < 0)
            throw new CardRuleException("Varyant silme isteği geçersiz.", 400);
        return await Store.Delete(input, ct);
    }
}

internal sealed record MaterialVariantDefinitionDetail(
    int Id,
    string? Value,
    string? Description,
    string? Color,
    int Priority,
    string? Width,
    string? Height);

internal sealed record MaterialVariantDefinitionSave(
    int Id, string? Version, string? Scope, string? Code, string? Description,
    int? Type, MaterialVariantDefinitionDetail[]? Details);

/// <summary>
/// DetailId defaults to 0, which selects deletion of the whole definition.
/// </summary>
internal sealed record MaterialVariantDefinitionDelete(
    int Id, string? Version, string? Scope, int DetailId = 0);
