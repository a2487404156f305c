/*
 * Immutable voucher header holding its number, date, status and descriptive fields, with an
 * optional list of lines.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>
/// Lines may be null, which is distinct from an empty list.
/// </summary>
internal sealed record CustomerVoucherSave(
   
       int Id,
       int Type,
       string Scope,
       string Version,
       string Number,
       string NumberMode,
       int NumberTemplateId,
       DateTime Date,
       string? Department,
       int Status,
       bool? Hidden,
       int SalespersonId,
       string? Description,
       string? SpecialCode,
       string? DocumentNumber,
       List<CustomerVoucherLine>? Lines
);
