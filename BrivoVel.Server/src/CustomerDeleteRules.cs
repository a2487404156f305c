/*
 * Loads the customer-delete dependency rules from Configuration/customer-delete-rules.json under
 * the content root and validates them. Any read, parse or validation failure becomes a
 * CardRuleException with status 409.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record CustomerDeleteManifest(int Version,string FormPath,string SilPath,string FormHash,string SilHash,CustomerDeleteDependency[] Rules);

internal sealed class CustomerDeleteRules(IWebHostEnvironment environment)
{
    /// <summary>
    /// The file is read again on every call. A version other than 1 or an empty rule list is
    /// rejected. Every table and column name may hold only letters, digits and underscores, so
    /// "Cari_Kod" passes but "dbo.Cari" fails on the dot. A null manifest or null Rules surfaces as
    /// NullReferenceException and is mapped to the same 409.
    /// </summary>
    internal CustomerDeleteDependency[] Current(){try{var serialized=File.ReadAllText(Path.Combine(environment.ContentRootPath,"Configuration","customer-delete-rules.json"));var manifest=JsonSerializer.Deserialize<CustomerDeleteManifest>(serialized,new JsonSerializerOptions{PropertyNameCaseInsensitive=true})!;if(manifest.Version!=1||manifest.Rules.Length==0)throw new InvalidOperationException();foreach(var rule in manifest.Rules)foreach(var name in rule.Columns.Append(rule.Table))if(!Regex.IsMatch(name,"^[A-Za-z0-9_]+$"))throw new InvalidOperationException();return manifest.Rules;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or NullReferenceException)
{throw new CardRuleException("Cari silme bağımlılık yapılandırması okunamadı veya geçersiz.",409);}}
}
