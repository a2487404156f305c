/*
 * Holds the data to save a station collection or expense, the cash, customer and bank contexts a
 * receipt needs, and a versioned, scoped shift command.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The attribute lets Id, PersonnelId and Amount be read from quoted JSON numbers, such as
/// "150.00".
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)] internal sealed record StationCollectionSave(
  int Id,
  string Version,
  string Scope,
  bool Expense,
  string Mode,
  string Code,
  int PersonnelId,
  decimal Amount,
  string Description,
  bool Hidden
);

internal sealed record StationReceiptContexts(
  CashWriteContext Cash,
  CustomerVoucherContext Pos,
  BankVoucherContext Bank,
  string Department,
  string RetailCustomerCode
);

internal sealed record StationShiftCommand(int Id, string Version, string Scope);
