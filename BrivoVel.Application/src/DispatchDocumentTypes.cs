using System;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>Y-G-10 irsaliye türü ↔ fatura eşlemesi. Pure, I/O-free.</summary>
public static class DispatchDocumentTypes
{
    /// <summary>Y-G-10 irsaliyeden faturaya dönüştürme FaturaTuru eşlemesi: 11 Alım, 12 Konsinye
    /// Alım→Alım(1); 13 Toptan Satış İade→Alım İade(3); 15 Konsinye Alım İade ve 16 Alım İade→Satış
    /// İade(6); 17 Konsinye Satış, 18 Toptan Satış ve 19 Veresiye Fişi→Satış(8).</summary>
    public static int InvoiceType(int type) => type switch
    {
        11 or 12 => 1,
        13 => 3,
        15 or 16 => 6,
        17 or 18 or 19 => 8,
        _ => throw new ArgumentException("İrsaliye türünün fatura eşlemesi bulunamadı.")
    };

    /// <summary>Irsaliye kind → fixed program code: "credit"→2-2-14, "sales"→2-2-2,
    /// "purchases"→3-2-2; throws ArgumentException for an unknown kind.</summary>
    public static string Program(string kind) => kind switch
    {
        "credit" => "2-2-14",
        "sales" => "2-2-2",
        "purchases" => "3-2-2",
        _ => throw new ArgumentException("İrsaliye türü geçersiz.")
    };

    /// <summary>Irsaliye type ids for a kind tab ("credit" = Veresiye Fişi, "sales" = Toptan Satış,
    /// "purchases" = Alış). Validates the tab name first (throws ArgumentException for an unknown kind).
    /// salesReturnsInPurchases moves sales returns (13) from the sales tab to the purchases tab;
    /// purchaseReturnsInSales moves purchase returns out of the purchases tab and shows 16 in sales.</summary>
    public static int[] Types(string kind, bool salesReturnsInPurchases, bool purchaseReturnsInSales)
    {
        Program(kind); // side effect: validates; throws ArgumentException for an unknown kind
        // Any kind reaching this switch has already passed Program, so the default arm handles
        // only "purchases". With both flags off: sales is [17,18,13] and purchases is [11,15,16].
        // With both on: sales is [17,18,16] and purchases is [11,13].
        return kind switch
        {
            "credit" => [19],
            "sales" => [.. new[] { 17, 18 }.Concat(salesReturnsInPurchases ? [] : new[] { 13 }).Concat(purchaseReturnsInSales ? new[] { 16 } : [])],
            _ => [.. new[] { 11 }.Concat(salesReturnsInPurchases ? new[] { 13 } : []).Concat(purchaseReturnsInSales ? [] : new[] { 15, 16 })]
        };
    }

    /// <summary>
    /// This covers the same types as InvoiceType, so 14 and any other value throw.
    /// </summary>
    public static string Label(int type) => type switch
    {
        11 => "Alım İrsaliyesi",
        12 => "Konsinye Alım İrsaliyesi",
        13 => "Toptan Satış İade İrsaliyesi",
        15 => "Konsinye Alım İade İrsaliyesi",
        16 => "Alım İade İrsaliyesi",
        17 => "Konsinye Satış İrsaliyesi",
        18 => "Toptan Satış İrsaliyesi",
        19 => "Veresiye Fişi",
        _ => throw new ArgumentException("İrsaliye türü geçersiz.")
    };
}
