/*
 * Reads personnel menu definitions and a holiday calendar from JSON files in the content root's
 * Configuration folder when the catalog is constructed, then resolves program codes to menu modes.
 * Child table definitions for two program codes are kept inline instead of in those files. The
 * modes from the three files are concatenated in file order and searched by program code.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using BrivoVel.Application;

namespace BrivoVel.Server
{
    /// <summary>
    /// YearlyDefaults is optional and stays null unless a value is supplied.
    /// </summary>
    internal sealed record PersonnelWorkspaceMode(
        string Program,
        string Title,
        string Form,
        string Table,
        string Key,
        bool Global,
        bool ReferenceOnly,
        PersonnelField[] Fields,
        JsonElement[] Columns,
        Dictionary<string, string>[] Standards,
        Dictionary<string, Dictionary<string, string>> YearlyDefaults = null);

    internal sealed record PersonnelWorkspaceChild(
        string Table,
        string ParentKey,
        string Title,
        PersonnelField[] Fields)
    {
        /// <summary>
        /// Only "7-1-2" and "7-1-10" have a child table; any other code returns null, so callers
        /// must check for it.
        /// </summary>
        internal static PersonnelWorkspaceChild For(string program) =>
            program == "7-1-2" ? new(
                "PersonelDepertmanGorevleri",
                "DepartmanId",
                "Görevler",
                [new("Adi", "Görev Adı", "Görevler", "text")]) :
            program == "7-1-10" ? new(
                "PersonelIsYeriBolumleri",
                "IsyeriId",
                "Bölümler",
                [
                    new("BolumKodu", "Bölüm Kodu", "Bölümler", "text"),
                    new("BolumAdi", "Bölüm Adı", "Bölümler", "text"),
                    new("TehlikeSinifi", "Tehlike Sınıfı", "Bölümler", "integer"),
                    new("TehlikeDerecesi", "Tehlike Derecesi", "Bölümler", "integer"),
                    new("PrimOrani", "Prim Oranı", "Bölümler", "decimal")
                ]) : null;
    };

    internal sealed class PersonnelWorkspaceCatalog(IWebHostEnvironment env)
    {
        /// <summary>
        /// The files are read once, in the constructor, and a missing or malformed file makes
        /// construction throw.
        /// </summary>
        internal PersonnelWorkspaceMode[] Modes { get; } =
            new[]
            {
                "personnel-workspace.json",
                "personnel-six.json",
                "personnel-extra-earnings.json"
            }
            .SelectMany(file => JsonSerializer.Deserialize<PersonnelWorkspaceMode[]>(
                File.ReadAllText(Path.Combine(env.ContentRootPath, "Configuration", file)),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })).ToArray();

        internal PersonnelHolidayCalendar Holidays { get; } =
            JsonSerializer.Deserialize<PersonnelHolidayCalendar>(
                File.ReadAllText(Path.Combine(env.ContentRootPath, "Configuration", "personnel-holidays.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        /// <summary>
        /// "7-4-3" and "7-2-10" get a built mode with empty table, key and lists. Any other code
        /// must match exactly one loaded mode: none throws ArgumentException, and duplicates make
        /// SingleOrDefault throw InvalidOperationException.
        /// </summary>
        internal PersonnelWorkspaceMode Mode(string program) =>
            program is "7-4-3" or "7-2-10"
                ? new(program, "Personel Günlük Giriş Çıkış Kayıtları",
                    "FormPersonelGunlukGirisCikis", "", "", false, false, [], [], [])
                : Modes.SingleOrDefault(m => m.Program == program)
                    ?? throw new System.ArgumentException("Personel menüsü geçersiz.");
    }
}
