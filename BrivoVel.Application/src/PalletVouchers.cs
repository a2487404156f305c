/*
 * Declares the request records for pallet vouchers: a save carrying header fields and lines whose
 * quantity and price arrive as strings, and an action command.
 */
using System.Security.Cryptography;

namespace BrivoVel.Application;

public sealed record PalletVoucherLine(int PalletId, string Quantity, string Price, string? Description = null);
/// <summary>
/// NumberMode defaults to "manual" with template 0.
/// </summary>
public sealed record PalletVoucherSave(int Id, string Version, string Scope, int Type, DateTime Date, string Number, string DocumentNumber, string SpecialCode, string Department, int CustomerId, int Status, string Description, string Signature, PalletVoucherLine[] Lines, string NumberMode = "manual", int NumberTemplateId = 0);
public sealed record PalletVoucherCommand(int Id, string Version, string Scope, string Action, int Type = 0);
