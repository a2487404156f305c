/*
 * Immutable request records for building invoices from imported files: a command bundles its
 * scope, options, source text or files, confirmation flags, row edits and per-row selections.
 */
using System;
using System.Text.Json;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// SerialIds and Lot default to null when a row is selected without them.
/// </summary>
internal sealed record FileInvoiceSelection(int Row, int[]? SerialIds = null, InvoiceLotInput? Lot = null);
internal sealed record FileInvoiceOptions(string Department, int WarehouseId = 0, int ReturnWarehouseId = 0, int Type = 8, int Mapping = 0, bool CreateCustomers = false, bool CreateMaterials = false, bool NewNumber = false, bool DuplicateDocument = false, bool GibSent = false, int ProjectId = 0);
/// <summary>
/// Every confirmation flag defaults to false, so a command built without them confirms nothing.
/// </summary>
internal sealed record FileInvoiceCommand(string Scope, FileInvoiceOptions Options, string Text = "", OrderImportFile[]? Files = null, string Version = "", bool Confirmed = false, int[]? RowOrder = null, bool StockWarningConfirmed = false, bool RiskLimitConfirmed = false, bool ZeroPriceConfirmed = false, bool BelowCostConfirmed = false, FileInvoiceRow[]? Edits = null, FileInvoiceSelection[]? Selections = null);
