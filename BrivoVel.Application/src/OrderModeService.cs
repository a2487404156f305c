/*
 * Maps an order kind string to a fixed OrderMode with its type number, program code, form name and
 * title.
 */
using System;

namespace BrivoVel.Application;

public sealed record OrderMode(
    string Kind,
    short Type,
    string Program,
    string Form,
    string Title
);

public static class OrderDocumentTypes
{
    /// <summary>
    /// Only "sales" and "purchases" match exactly; any other value, null included, throws
    /// ArgumentException.
    /// </summary>
    public static OrderMode Get(string kind) => kind switch
    {
        "sales" => new OrderMode("sales", 2, "2-2-3", "FormSiparislerAlinanlar", "Alınan Siparişler"),
        "purchases" => new OrderMode("purchases", 1, "3-2-3", "FormSiparislerVerilenler", "Verilen Siparişler"),
        _ => throw new ArgumentException("Sipariş türü geçersiz.")
    };
}
