/*
 * Records carry invoice options, contract links, settlement rows and state, and the company and
 * user context for an invoice write.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrivoVel.Server;


/// <summary>
/// Numeric fields may arrive as quoted JSON strings, so "19.5" reads as Vat 19.5m.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record SalesContractInvoiceOptions(DateTime Date,string Department,int Warehouse,decimal IncludedAmount,decimal Vat);
/// <summary>
/// Access is skipped by JSON, so a deserialized link holds a CustomerAccess of false and empty
/// arrays unless code sets one.
/// </summary>
internal sealed record SalesContractInvoiceLink(int Contract,int Line,int Customer){[JsonIgnore]internal CustomerAccess Access{get;init;}=new(false,Array.Empty<string>(),Array.Empty<string>(),Array.Empty<short>());};
internal sealed record InvoiceSettlementRow(string Table,string Key,Dictionary<string,object?> Data);
/// <summary>
/// References starts empty; Retail and PaymentTerm stay null until set.
/// </summary>
internal sealed record InvoiceSettlementState(BrivoVel.Application.InvoiceSettlementInput Input,List<InvoiceSettlementRow> Rows,List<string> Issues){public List<Dictionary<string,object?>> References{get;}=[];public InvoiceRetailState? Retail{get;set;}public InvoicePaymentTermState? PaymentTerm{get;set;}}
internal sealed record InvoiceWriteAuthority(string Company,int CompanyId,ErpIdentity User,CustomerAccess Access,Dictionary<string,object?> CompanyOptions,Dictionary<string,object?> UserOptions,string CompanyVersion,string UserVersion,string AccessVersion);
