/*
 * Immutable record carrying a voucher line with its document, date, warehouse and kind.
 */
using System;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed record MaterialVoucherPriceRequest(MaterialVoucherLine Line,int DocumentId,DateTime Date,int WarehouseId,string Kind);
