/*
 * Defines pallet card write, batch and delete payloads, checks a batch before use, and maps one
 * card to its column values. Both prices also accept numbers sent as JSON strings.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

public sealed record PalletCardWrite(int Id,string Version,string Code,string Name,[property:JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]decimal PurchasePrice,[property:JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]decimal SalePrice);
public sealed record PalletCardBatch(PalletCardWrite[] Items,string Scope);
public sealed record PalletCardDelete(int Id,string Version,string Scope);
public static class PalletCards {
 public const string Program="8-1-1",Form="FormPaletler";
 /// <summary>
 /// Needs 1 to 1000 non-null items with Id zero or more and non-null Code and Name. Positive Ids
 /// must be unique, while Id 0 may repeat.
 /// </summary>
 public static void Validate(PalletCardBatch batch){ if(batch.Items is null||batch.Items.Length<1||batch.Items.Length>1000||batch.Items.Any(i=>i is null||i.Id<0||i.Code is null||i.Name is null))throw new CardRuleException("Palet kartı listesi geçersiz.",400); if(batch.Items.Where(i=>i.Id>0).GroupBy(i=>i.Id).Any(g=>g.Count()>1))throw new CardRuleException("Aynı palet kartı birden fazla gönderilemez.",400); }
 public static Dictionary<string,object?> Values(PalletCardWrite input)=>new(){["Kodu"]=input.Code,["Adi"]=input.Name,["AlisFiyati"]=input.PurchasePrice,["SatisFiyati"]=input.SalePrice};
}
