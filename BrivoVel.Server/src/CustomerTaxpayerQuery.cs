/*
 * Carries a mode, a record id, VergiNo and TckNo.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record CustomerTaxpayerQuery(string Mode, int Id, string VergiNo, string TckNo);
