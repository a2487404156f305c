/*
 * Declares immutable input records whose rules are data-annotation attributes on their positional
 * properties. Many of these rules report the same SESSION_VALIDATION_FAILED code, so a caller sees
 * one failure code whichever bound was broken.
 */
using System.ComponentModel.DataAnnotations;

namespace BrivoVel.Server;

/// <summary>
/// Every property has a default, so an omitted value binds as page 1, 50 rows, sorted on TarihSaat
/// descending, status all. Status must match one of its three words in full, so "sentx" fails.
/// </summary>
internal sealed record SentInvoiceRequest(
    [property: Range(1, int.MaxValue, ErrorMessage = "SESSION_VALIDATION_FAILED")] int Page = 1,
    [property: Range(1, 200, ErrorMessage = "SESSION_VALIDATION_FAILED")] int PageSize = 50,
    [property: StringLength(64, ErrorMessage = "SESSION_VALIDATION_FAILED")]
    string Sort = "TarihSaat",
    bool Descending = true,
    [property: StringLength(256, ErrorMessage = "SESSION_VALIDATION_FAILED")]
    string? Search = null,
    [property: StringLength(4096, ErrorMessage = "SESSION_VALIDATION_FAILED")]
    string? Filters = null,
    DateOnly? From = null,
    DateOnly? To = null,
    [property: RegularExpression("all|unsent|sent", ErrorMessage = "SESSION_VALIDATION_FAILED")]
    string Status = "all");

/// <summary>
/// Id must be at least 1 and Version 64 to 128 characters long. Text may be null, since
/// StringLength accepts null.
/// </summary>
internal sealed record SentInvoiceState(
    [property: Range(1, int.MaxValue)] int Id,
    [property: Required, StringLength(128, MinimumLength = 64)] string Version,
    [property: RegularExpression("update|delete|updateorder|note", ErrorMessage = "SESSION_VALIDATION_FAILED")]
    string Action,
    [property: StringLength(4000, ErrorMessage = "SESSION_VALIDATION_FAILED")]
    string? Text = null);

/// <summary>
/// These rules set no ErrorMessage, so the attributes' default messages are reported instead of the
/// shared code.
/// </summary>
internal sealed record SentMailInput(
    [property: Range(1, int.MaxValue)] int Id,
    [property: Required, StringLength(128, MinimumLength = 64)] string Version,
    [property: Required, StringLength(2000, MinimumLength = 1)] string Recipients,
    [property: Required, StringLength(300, MinimumLength = 1)] string Subject,
    [property: Required, StringLength(200000, MinimumLength = 1)] string Body);

internal sealed record SentRefreshInput(
    [property: Range(1, int.MaxValue)] int Id,
    [property: Required, StringLength(128, MinimumLength = 64)] string Version);
