/*
 * Validates document attachment lists and lot data, and decodes Base64 attachment content under
 * size caps. Decode adds each file's decoded size to a total held by the caller, so every Decode
 * call of one request must share that variable for the 20 MB cap to apply. Lot rules pick a stock
 * direction from the document type and reject changes that would take available stock below zero.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BrivoVel.Contracts;
namespace BrivoVel.Application;
public sealed record DocumentAttachmentInput(int Id, string Name, string Description, string Data = null);
/// <summary>
/// A null list passes. Id 0 may repeat, but each positive Id must be unique.
/// </summary>
public static class DocumentAttachmentRules { public static void Validate(DocumentAttachmentInput[] files) { if (files is null) return; if (files.Length > 100 || files.Any(f => f is null || f.Id < 0 || string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 255 || f.Name.Contains('/') || f.Name.Contains('\\') || f.Name.Any(char.IsControl) || f.Description is null || f.Description.Length > 4000) || files.Where(f => f.Id > 0).GroupBy(f => f.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Belge/doküman listesi geçersiz."); }
/// <summary>
/// The encoded length is capped before decoding. The total grows before the size check, so after a
/// throw it still includes the rejected file.
/// </summary>
public static byte[] Decode(DocumentAttachmentInput file, ref long total) { if (file.Data is null || file.Data.Length > 25165824) throw new ArgumentException("Dosya içeriği eksik veya tek dosya 16 MB istek sınırını aşıyor."); byte[] data; try { data=Convert.FromBase64String(file.Data); } catch(FormatException){ throw new ArgumentException("Dosya içeriği geçersiz.");} total+=data.Length; if(data.Length>16777216||total>20971520) throw new ArgumentException("Tek dosya 16 MB, yeni dosyalar toplamı 20 MB istek sınırını aşamaz."); return data; } }
public sealed record InvoiceLotInput(int LotId = 0, DateTime? ExpiryDate = null, string SupplierLotNumber = "");
/// <summary>
/// Types below 10 are invoice types: sales give -1 and the rest +1. Higher types defer to
/// DispatchCalculations.Direction. Validate accepts a null lot. Example: available 5 with change -7
/// gives -2, which throws and reports 5 as "5,00".
/// </summary>
public static class DocumentLotRules { public static int Direction(int type) => type < 10 ? InvoiceDocumentTypes.Sales(type) ? -1 : 1 : DispatchCalculations.Direction(type); public static void Validate(InvoiceLotInput lot) { if (lot is not null && (lot.LotId < 0 || (lot.ExpiryDate is { } expiry && expiry.Year < 1900) || lot.SupplierLotNumber is null || lot.SupplierLotNumber.Length > 100)) throw new ArgumentException("Lot bilgisi, son kullanma tarihi veya tedarikçi lot numarası geçersiz."); } public static void CheckBalance(decimal available,decimal change){ if(available+change<0) throw new ArgumentException("Lot stoğu yetersiz. Kullanılabilir ana miktar: "+available.ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))); } }
