/*
 * Declares immutable records for saving a request with its lines and new documents, and for
 * querying prices by date and material ids.
 */
using System;

namespace BrivoVel.Application;

public sealed record RequestLine(
    int Id,
    int MaterialId,
    Decimal Quantity,
    String Unit,
    Int32 UnitSequence,
    Decimal Price,
    String Description = "",
    Boolean UnitSelected = false
);

/// <summary>
/// Omitted optional members become 0, empty strings, or a null Documents array, because default for
/// an array type is null.
/// </summary>
public sealed record RequestSave(
    int Id,
    String Scope,
    String Version,
    String Number,
    DateTime Date,
    int WarehouseId,
    String Description,
    RequestLine[] Lines,
    Int32 CustomerId = default,
    String Contact = "",
    String Phone = "",
    String Email = "",
    String RequestType = "",
    String Channel = "",
    String FileName = "",
    Int32 CopyFromId = default,
    String CopyVersion = "",
    RequestNewDocument[] Documents = default
);

/// <summary>
/// Carries file content as raw bytes with its name and description.
/// </summary>
public sealed record RequestNewDocument(
    String Name,
    String Description,
    Byte[] Bytes
);

public sealed record RequestPriceQuery(
    DateTime Date,
    Int32[] MaterialIds
);
