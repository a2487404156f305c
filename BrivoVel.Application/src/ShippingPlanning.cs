/*
 * Turns a shipment planning request for an order or an export slip into a map of column names to
 * new values. The caller writes this map to the table that Table returns for the same kind.
 * Planning sets two timestamps. For orders it also stores the notes and clears the cannot-ship
 * flag, while rejecting applies only to orders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrivoVel.Application;

public sealed record ShippingPlanWrite(string Kind, int Id, string Scope, string Version, string Action, string? Start, string? End, int? Transport, int? Delivery, string? Notes, string? LookupsVersion);

public static class ShippingPlanning
{
    public const string Program = "22-2-3";
    public static string Table(string kind) => kind switch
    {
        "order" => "Siparisler",
        "export" => "DisTicaretIhracatFisleri",
        _ => throw new ArgumentException("Sevkiyat kayıt türü geçersiz."),
    };
    public static Dictionary<string, object?> Changes(ShippingPlanWrite input)
    {
        // Called only for its exception, so an unknown kind fails before any other check.
        _ = Table(input.Kind);
        if (input.Id <= 0) throw new ArgumentException("Sevkiyat kaydı geçersiz.");
        var changes = new Dictionary<string, object?>();
        // Rejecting returns early, so it leaves the planned timestamps unchanged.
        if (input.Action == "reject")
        {
            if (input.Kind != "order") throw new ArgumentException("Kaynak ERP'de ihracat fişi için sevk reddi işlemi bulunmuyor.");
            changes["SevkEdilemez"] = true;
            changes["SevkEdilemezNotu"] = input.Notes ?? "";
            return changes;
        }
        if (input.Action != "plan") throw new ArgumentException("Sevkiyat işlemi geçersiz.");
        changes["PlanlananDepoCikisZamani"] = Date(input.Start);
        changes["PlanlananGumrukCikisZamani"] = Date(input.End);
        // An export slip gets only the two timestamps, with no note or flag columns.
        if (input.Kind == "order")
        {
            changes["SevkiyatDisTicaretNotu"] = input.Notes ?? "";
            changes["SevkEdilemez"] = false;
            changes["SevkEdilemezNotu"] = "";
        }
        return changes;
    }
    /// <summary>
    /// Blank input clears the timestamp (null). Otherwise the text must match one of the three
    /// ISO-like formats and fall in year 1753 or later, or it throws.
    /// </summary>
    private static DateTime? Date(string? value) => string.IsNullOrWhiteSpace(value) ? null : DateTime.TryParseExact(value, ["yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && parsed.Year >= 1753 ? parsed : throw new ArgumentException("Plan tarihi geçersiz.");
}
